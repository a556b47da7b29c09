/*
 * Abstract base that stores the common state of a training category item: active and removed
 * flags, names, category, and session type and subtype. The state sits behind virtual getters with
 * protected setters, so only subclasses can set it and they can override how it is read. Until
 * set, strings and Category are null and flags are false; each subclass defines its own equality.
 */
using System;

namespace TeldeTix
{
public abstract class ITrainingCategoryItem : IEquatable<ITrainingCategoryItem>
{
	private bool isActive;
	private string name;
	private string userFriendlyName;
	private ITrainingCategory category;
	private string displayName;
	private string sessionType;
	private string sessionSubtype;
	private bool isRemoved;

	public abstract bool Equals(ITrainingCategoryItem other);

	public virtual bool IsActive
	{
		get { return isActive; }
		protected set { isActive = value; }
	}
	public virtual string Name
	{
		get { return name; }
		protected set { name = value; }
	}
	public virtual string UserFriendlyName
	{
		get { return userFriendlyName; }
		protected set { userFriendlyName = value; }
	}
	/// <summary>Which category this item belongs to</summary>
	public virtual ITrainingCategory Category
	{
		get { return category; }
		protected set { category = value; }
	}
	public virtual string DisplayName
	{
		get { return displayName; }
		protected set { displayName = value; }
	}
	public virtual string SessionType
	{
		get { return sessionType; }
		protected set { sessionType = value; }
	}
	public virtual string SessionSubtype
	{
		get { return sessionSubtype; }
		protected set { sessionSubtype = value; }
	}
	public virtual bool IsRemoved
	{
		get { return isRemoved; }
		protected set { isRemoved = value; }
	}
}
}
