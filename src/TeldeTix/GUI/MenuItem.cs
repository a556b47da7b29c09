/*
 * A value-type menu item holding text, flags, data, a description and click handlers, copyable
 * through either cloning interface.
 */
using System;
using UnityEngine;

namespace TeldeTix.GUI {

  public struct MenuItem : IMenuItem, ICloneable<IMenuItem>, ICloneable {
    public string Text { get; set; }
    public bool Enabled { get; set; }
    public bool Visible { get; set; }
    public object Data  { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// A standalone item has no screen position, so reading ScreenRect always throws.
    /// </summary>
    public Rect ScreenRect { get { throw new InvalidOperationException(); } }

    public event MenuItemEventHandler Click;

    /// <summary>
    /// Closes the public Clone method over this struct's own type and invokes it, returning a boxed
    /// copy.
    /// </summary>
    object ICloneable.Clone()
    {
      Type type = GetType();
      return type.GetMethod("Clone").MakeGenericMethod(type).Invoke(this, null);
    }

    MenuItem CreateClone()
    {
      MenuItem clone = new MenuItem();
      clone.Data = this.Data;
      clone.Description = this.Description;
      clone.Enabled = this.Enabled;
      clone.Text = this.Text;
      clone.Visible = this.Visible;
      clone.Click += Click;
      return clone;
    }

    public TClone Clone<TClone>() where TClone : IMenuItem
    {
      return (TClone)(object)CreateClone();
    }

  }
}
