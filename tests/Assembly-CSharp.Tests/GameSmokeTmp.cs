using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace AssemblyCSharp.Tests
{
	public class GameSmokeTmp
	{
		const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		[Fact]
		public void Smoke()
		{
			using (var server = ProgramHost.StartServer())
			{
				var host = new ProgramHost();
				host.Start();
				host.Send("wait 2s");
				var goType = host.Type("UnityEngine.GameObject");
				var compType = host.Type("UnityEngine.Component");
				var objType = host.Type("UnityEngine.Object");
				Func<string, object> newGo = n => Activator.CreateInstance(goType, n);
				Func<object, Type, object> add = (go, t) => goType.GetMethod("AddComponent", new[] { typeof(Type) }).Invoke(go, new object[] { t });
				var fbGo = newGo("Feedback");
				var fb = add(fbGo, host.Type("Feedback"));
				fb.GetType().GetField("showSlidersInFinal").SetValue(fb, true);
				var cam = newGo("Main Camera"); add(cam, host.Type("UnityEngine.Camera")); goType.GetProperty("tag").SetValue(cam, "MainCamera");
				var pg = add(newGo("Playground"), host.Type("ParticlePlayground.PlaygroundC"));
				var mt = host.Type("ParticlePlayground.ManipulatorObjectC");
				var ml = pg.GetType().GetField("manipulators").GetValue(pg);
				ml.GetType().GetMethod("Add").Invoke(ml, new[] { Activator.CreateInstance(mt) });
				ml.GetType().GetMethod("Add").Invoke(ml, new[] { Activator.CreateInstance(mt) });
				host.Send("wait 2");
				var names = File.ReadAllLines("/tmp/games/smoke-list.txt");
				var links = host.Type("Feedback+Links");
				foreach (var name in names)
				{
					var t = host.Type(name);
					var go = newGo(name + "-obj");
					var c = add(go, t);
					foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
					{
						try
						{
							if (f.FieldType == links) f.SetValue(c, System.Enum.Parse(links, "Reward"));
							else if (f.GetValue(c) != null) continue;
							else if (f.FieldType == typeof(string)) f.SetValue(c, "");
							else if (compType.IsAssignableFrom(f.FieldType) && !f.FieldType.IsAbstract) f.SetValue(c, add(newGo(f.Name), f.FieldType));
							else if (f.FieldType == goType) f.SetValue(c, newGo(f.Name));
							else if (f.FieldType.IsArray && compType.IsAssignableFrom(f.FieldType.GetElementType()) && !f.FieldType.GetElementType().IsAbstract)
							{ var arr = Array.CreateInstance(f.FieldType.GetElementType(), 1); arr.SetValue(add(newGo(f.Name), f.FieldType.GetElementType()), 0); f.SetValue(c, arr); }
							else if (f.FieldType.IsArray) f.SetValue(c, Array.CreateInstance(f.FieldType.GetElementType(), 0));
							else if (objType.IsAssignableFrom(f.FieldType) && !f.FieldType.IsAbstract && f.FieldType.GetConstructor(Type.EmptyTypes) != null) f.SetValue(c, Activator.CreateInstance(f.FieldType));
						}
						catch (Exception e) { host.Output.WriteLine("WIRE " + name + "." + f.Name + ": " + e.GetType().Name); }
					}
					host.Output.WriteLine("=== " + name);
					host.Send("wait 20");
					objType.GetMethod("DestroyImmediate", new[] { objType }).Invoke(null, new[] { go });
				}
				File.WriteAllText("/tmp/games/smoke.txt", host.Output.ToString());
				host.Stop();
			}
		}
	}
}
