/*
 * Name/value string pair that stores either an enum value or a value of a static property class,
 * keyed by the type's name with the TeldeTix namespace removed. The From methods write a value as
 * text through the type's value handler. The ValueAs and TryGetValueAs methods read it back only
 * when the stored name matches the requested type. Property class instances are created once per
 * type and kept in a static cache shared by the generic and the Type-based methods.
 */
using System;

namespace TeldeTix
{
public struct DynamicProperty : IEquatable<DynamicProperty>
{
	public readonly string Name;
	public string Value;
	public readonly bool IsSet;

	public DynamicProperty(string name, string value)
	{
		// Null inputs become empty strings. A property counts as set only when it has a non-empty
		// name, so a value alone does not make it set.
		Name = name ?? "";
		Value = value ?? "";
		IsSet = !string.IsNullOrEmpty(name);
	}

	/// <summary>
	/// Strips the "TeldeTix." namespace, so TeldeTix.Foo becomes "Foo" while types in other namespaces
	/// keep their full name.
	/// </summary>
	public static string PropertyName(Type type)
	{
		var name = type.FullName;
		if(name.StartsWith("TeldeTix.")) { name = name.Substring("TeldeTix.".Length); }
		return name;
	}

	public static string PropertyName<T>()
	{
		return PropertyName(typeof(T));
	}

	public override bool Equals(object obj)
	{
		if(obj == null) { return false; }
		if(!(obj is DynamicProperty)) { return false; }
		var other = (DynamicProperty)obj;
		return Equals(other);
	}

	public bool Equals(DynamicProperty other)
	{
		// Compares only the name and value text; IsSet follows from the name, so it needs no
		// separate comparison.
		return Name.Equals(other.Name) && Value.Equals(other.Value);
	}

	public override int GetHashCode()
	{
		return Name.GetHashCode() ^ Value.GetHashCode();
	}

	public static bool operator ==(DynamicProperty a, DynamicProperty b)
	{
		return a.Equals(b);
	}

	public static bool operator !=(DynamicProperty a, DynamicProperty b)
	{
		return !a.Equals(b);
	}

	public static DynamicProperty From<T>(T enumValue)
		where T : struct, IComparable, IFormattable, IConvertible
	{
		// The name is the enum type's name and the value is the enum's ToString text, which
		// ValueAs<T> parses back.
		return new DynamicProperty(PropertyName<T>(), enumValue.ToString());
	}

	public Nullable<T> ValueAs<T> ()
		where T : struct, IComparable, IFormattable, IConvertible
	{
		if(!IsSet) { return null; }
		if(Name != PropertyName<T>()) { return null; }
		try
		{
			// Enum.Parse throws on text that names no member; that and any other exception give
			// null.
			return (T)Enum.Parse(typeof(T), Value);
		}
		catch(Exception)
		{
		}
		return null;
	}

	#region Signals
	/// <summary>
	/// Keyed by property class type. Each entry is the one instance reused for every later
	/// conversion of that type, whichever method created it.
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<Type, object>
		staticPropertyCache = new System.Collections.Generic.Dictionary<Type, object>();

	public static DynamicProperty From<T, V>(V staticPropertyValue)
		where T :IStaticProperty<V>, new()
	{
		var type = typeof(T);

		T ch;
		object cachedObj;
		if(!staticPropertyCache.TryGetValue(type, out cachedObj))
		{
			ch = new T();
			cachedObj = ch;
			staticPropertyCache.Add(type, cachedObj);
		}
		else
		{
			ch = (T)cachedObj;
		}
		return new DynamicProperty(PropertyName<T>(),
				ch.ValueHandler.ToString(staticPropertyValue));
	}

	public static DynamicProperty From<V>(Type type, V staticPropertyValue)
	{
		IStaticProperty<V> ch;
		object cachedObj;
		if(!staticPropertyCache.TryGetValue(type, out cachedObj))
		{
			ch = Activator.CreateInstance(type) as IStaticProperty<V>;
			cachedObj = ch;
			staticPropertyCache.Add(type, cachedObj);
		}
		else
		{
			ch = (IStaticProperty<V>)cachedObj;
		}
		return new DynamicProperty(PropertyName(type),
				ch.ValueHandler.ToString(staticPropertyValue));
	}

	/// <summary>
	/// Returns false, with default(V), when the property is unset, when the stored name belongs to
	/// another type, or when the handler rejects the text. For example, From&lt;StaticBoolProperty,
	/// bool&gt;(true) stores Name "StaticBoolProperty" and Value "1", which parses back to true.
	/// </summary>
	public bool TryGetValueAs<T, V>(out V staticPropertyValue)
		where T : IStaticProperty<V>, new()
	{
		staticPropertyValue = default(V);
		if(!IsSet) { return false; }
		if(Name != PropertyName<T>()) { return false; }

		var type = typeof(T);

		T ch;
		object cachedObj;
		if(!staticPropertyCache.TryGetValue(type, out cachedObj))
		{
			ch = new T();
			cachedObj = ch;
			staticPropertyCache.Add(type, cachedObj);
		}
		else
		{
			ch = (T)cachedObj;
		}
		V prop;
		if(!ch.ValueHandler.TryParse(Value, out prop))
		{
			return false;
		}
		staticPropertyValue = prop;
		return true;
	}

	public bool TryGetValueAs<V>(Type type, out V staticPropertyValue)
	{
		staticPropertyValue = default(V);
		if(!IsSet) { return false; }
		if(Name != PropertyName(type)) { return false; }

		IStaticProperty<V> ch;
		object cachedObj;
		if(!staticPropertyCache.TryGetValue(type, out cachedObj))
		{
			ch = Activator.CreateInstance(type) as IStaticProperty<V>;
			cachedObj = ch;
			staticPropertyCache.Add(type, cachedObj);
		}
		else
		{
			ch = (IStaticProperty<V>)cachedObj;
		}
		V prop1;
		if(!ch.ValueHandler.TryParse(Value, out prop1))
		{
			return false;
		}
		staticPropertyValue = prop1;
		return true;
	}

	/// <summary>
	/// Falls back to defaultValue in every failure case of TryGetValueAs, so a failed parse looks
	/// the same as a missing property.
	/// </summary>
	public V ValueAs<T, V>(V defaultValue = default(V))
		where T : IStaticProperty<V>,new()
	{
		V value;
		if(!TryGetValueAs<T, V>(out value)) { value = defaultValue; }
		return value;
	}

	public V ValueAs<V>(Type type, V defaultValue = default(V))
	{
		V value;
		if(!TryGetValueAs(type, out value)) { value = defaultValue; }
		return value;
	}
	#endregion
}
}
