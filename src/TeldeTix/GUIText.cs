/*
 * Keeps typed key/value preferences in memory and saves them to a text file under the user's
 * documents folder. It also lays out and draws a sized, anchored text label. Set, Get-with-default
 * and Delete calls change a hashtable and raise a dirty flag. Flush serializes the table and
 * writes it only when that flag is set, while Init clears the table and reloads it from the file.
 * Two subclasses hand out one instance per folder, one naming its file after a user and one using
 * a fixed global name. GUIText marks its size stale on layout changes and recomputes it lazily
 * before placing and drawing the label.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TeldeTix.UnityEngine;

namespace TeldeTix
{
  public abstract class SharedPlayerPrefsBase
  {
    /// <summary>
    /// Dirty flag. Setters, deletes and defaulting getters set it; Flush clears it once it has
    /// opened and closed a writer.
    /// </summary>
    private bool playerPrefsChanged = false;
    /// <summary>
    /// Maps key strings to boxed string, int, float, bool or long values. Each value's type name is
    /// written next to it so Deserialize can rebuild the same type.
    /// </summary>
    private System.Collections.Hashtable playerPrefsHashtable = new System.Collections.Hashtable();
    /// <summary>
    /// Subclasses overwrite fileName and folder before calling Init. Changing them later needs
    /// ReInit, because FullName caches the combined path.
    /// </summary>
    protected string fileName = "PlayerPrefs.txt";
    protected string folder = "Arcade";
    private string fullName = string.Empty;
    /// <summary>
    /// Characters escaped with a backslash inside keys and values, so they never match the
    /// separators placed between entries and between fields.
    /// </summary>
    private static string[] separators = { ";", ":" };
    /// <summary>
    /// An entry is key, value and type name joined by keyValueSeparatorStr, and entries are joined
    /// by paramSeparatorStr, e.g. a : 1 : System.Int32 ; b : x : System.String.
    /// </summary>
    private static string paramSeparatorStr = " ; ";
    private static string keyValueSeparatorStr = " : ";
    private const string PARAMETERS_SEPARATOR = ";";
    private const string KEY_VALUE_SEPARATOR = ":";

    /// <summary>
    /// Built once and cached from the documents folder, then folder, then fileName. If the
    /// documents folder lookup throws, the path is combined from an empty string and so becomes
    /// relative to the working directory.
    /// </summary>
    private string FullName
    {
      get
      {
        if (string.IsNullOrEmpty(fullName))
        {
          try
          {

            fullName = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
          }
          catch (System.Exception e)
          {
            fullName = string.Empty;
            Debug.LogError("Couldn't find My document folder exception. Msg: " + e.Message);
          }
          try
          {

            fullName = System.IO.Path.Combine(fullName, folder);
            fullName = System.IO.Path.Combine(fullName, fileName);
            Debug.Log("SharedPlayerPrefsBase full file name: " + fullName);
          }
          catch (System.Exception e)
          {
            Debug.LogError("SharedPlayerPrefsBase::FullName Exception: " + e.Message);

          }
        }
        return fullName;
      }
    }

    /// <summary>
    /// Looks only at the in-memory table, which Init filled from the file.
    /// </summary>
    public bool HasKey(string key)
    {
      return playerPrefsHashtable.ContainsKey(key);
    }

    public void SetString(string key, string value)
    {
      SetValue<string>(key, value);
    }
    public void SetInt(string key, int value)
    {
      SetValue<int>(key, value);
    }

    public void SetFloat(string key, float value)
    {
      SetValue<float>(key, value);
    }

    public void SetBool(string key, bool value)
    {
      SetValue<bool>(key, value);
    }

    public void SetLong(string key, long value)
    {
      SetValue<long>(key, value);
    }

    /// <summary>
    /// Overloads without a default return the type's default and leave the table alone. Overloads
    /// with a default also store that default and mark the table dirty, so the next Flush writes
    /// it.
    /// </summary>
    public string GetString(string key) { return GetValue<string>(key, null, false); }
    public string GetString(string key, string defaultValue) { return GetValue<string>(key, defaultValue, true); }
    public int GetInt(string key) { return GetValue<int>(key, 0, false); }
    public int GetInt(string key, int defaultValue) { return GetValue<int>(key, defaultValue, true); }
    public long GetLong(string key) { return GetValue<long>(key, 0, false); }
    public long GetLong(string key, long defaultValue) { return GetValue<long>(key, defaultValue, true); }
    public float GetFloat(string key) { return GetValue<float>(key, 0, false); }
    public float GetFloat(string key, float defaultValue) { return GetValue<float>(key, defaultValue, true); }
    public bool GetBool(string key) { return GetValue<bool>(key, false, false); }
    public bool GetBool(string key, bool defaultValue) { return GetValue<bool>(key, defaultValue, true); }

    /// <summary>
    /// DeleteKey and DeleteAll set playerPrefsChanged, so the next Flush writes the removal to the
    /// file.
    /// </summary>
    public void DeleteKey(string key)
    {
      playerPrefsHashtable.Remove(key);
      playerPrefsChanged = true;
    }

    public void DeleteAll()
    {
      playerPrefsHashtable.Clear();
      playerPrefsChanged = true;
    }

    /// <summary>
    /// Does nothing unless something changed. The text is serialized before the file is opened, a
    /// missing directory is created, and File.CreateText replaces any earlier contents. Errors are
    /// logged, not thrown.
    /// </summary>
    public void Flush()
    {
      if (playerPrefsChanged)
      {
        string outputStr = Serialize();

        System.IO.StreamWriter writer = null;
        try
        {
          string folder = System.IO.Path.GetDirectoryName(FullName);
          if (!System.IO.Directory.Exists(folder))
          {
            Debug.Log("SharedPlayerPrefsBase::Flush() Create dir: " + folder);
            System.IO.Directory.CreateDirectory(folder);
          }

          writer = System.IO.File.CreateText(FullName);
          if (writer == null)
          {
            Debug.LogWarning("SharedPlayerPrefsBase::Flush() opening file for writing failed: " + FullName);
            return;
          }
          writer.Write(outputStr);
        }
        catch (System.Exception e)
        {
          Debug.LogError("SharedPlayerPrefsBase::Flush() exception: " + e.Message);
        }
        finally
        {
          if (writer != null)
          {
            writer.Close();
            playerPrefsChanged = false;
          }
        }
      }
    }

    /// <summary>
    /// Writes pending changes to the old file first, then drops the cached path so the new fileName
    /// or folder is used, and reloads the table from that file. Without the Flush, unsaved values
    /// would be lost when Init clears the table.
    /// </summary>
    protected void ReInit()
    {
      Flush();
      fullName = string.Empty;
      Init();
    }

    /// <summary>
    /// Clears the table before reading, so a missing or empty file leaves no keys. Any read or
    /// parse exception is logged and keeps whatever entries were added before it.
    /// </summary>
    protected void Init()
    {

      playerPrefsHashtable.Clear();

      System.IO.StreamReader reader = null;
      string unparsedParametersString = string.Empty;

      try
      {
        // A missing file is expected on first use; the table then stays empty until values are set
        // and flushed.
        if (System.IO.File.Exists(FullName))
        {
          reader = new System.IO.StreamReader(FullName);
          unparsedParametersString = reader.ReadToEnd();
        }

        if (!string.IsNullOrEmpty(unparsedParametersString))
        {
          Deserialize(unparsedParametersString);
        }
      }
      catch (System.Exception e)
      {
        Debug.LogError("SharedPlayerPrefsBase::Init() Exception while reading prefs file: " + e.Message);
      }
      finally
      {
        if (reader != null)
        {
          reader.Close();
        }
      }
    }

    protected string Serialize()
    {
      // Hashtable order is not fixed, so entries may be written in any order; Deserialize does not
      // depend on it.
      System.Collections.IDictionaryEnumerator enumerator = playerPrefsHashtable.GetEnumerator();
      System.Text.StringBuilder output = new System.Text.StringBuilder();

      bool first = true;
      while (enumerator.MoveNext())
      {
        // Null values, for example from GetString(key, null), are left out of the file.
        if (enumerator.Value == null)
          continue;
        if (!first)
        {
          output.Append(paramSeparatorStr);
        }
        output.Append(EscapeNonSeparators(enumerator.Key.ToString(), separators));
        output.Append(keyValueSeparatorStr);
        output.Append(EscapeNonSeparators(enumerator.Value.ToString(), separators));
        output.Append(keyValueSeparatorStr);
        // GetType gives the full type name such as System.Int32, which is what GetValueByType
        // matches when reading back.
        output.Append((enumerator.Value.GetType()));
        first = false;
      }

      return output.ToString();
    }

    protected void Deserialize(string serializedInput)
    {

      // Splitting on the spaced separator works for escaped content, because a semicolon inside a
      // key or value was written as backslash-semicolon. Empty pieces are dropped.
      string[] parameters = serializedInput.Split(new string[] { paramSeparatorStr }, System.StringSplitOptions.RemoveEmptyEntries);
      foreach (string parameter in parameters)
      {
        string[] keyValues = parameter.Split(new string[] { keyValueSeparatorStr }, System.StringSplitOptions.None);
        // Each entry needs key, value and type. Entries with fewer fields are logged and skipped;
        // entries with extra fields use the first three and also log a warning.
        if (keyValues.Length >= 3)
        {
          // Example: a\;b : 5 : System.Int32 splits into three parts, the key de-escapes to a;b
          // and the value becomes the boxed int 5.
          object val = GetValueByType(keyValues[2], DeEscapeNonSeparators(keyValues[1], separators));
          // Unsupported type names give null and the entry is dropped. Hashtable.Add throws on a
          // duplicate key, which ends the loop and is logged by Init.
          if (val != null)
            playerPrefsHashtable.Add(DeEscapeNonSeparators(keyValues[0], separators), val);

        }
        else
        {
          Debug.LogError("SharedPlayerPrefsBase::Deserialize() wrong parameterContent length. Parameter:" + parameter);
        }
        if (keyValues.Length > 3)
        {
          Debug.LogWarning("SharedPlayerPrefsBase::Deserialize() parameterContent has " + keyValues.Length.ToString() + " elements");
        }
      }
    }

    /// <summary>
    /// The stored object is cast to T, so reading a key with another type than it was stored with,
    /// such as GetInt on a float, throws InvalidCastException.
    /// </summary>
    private T GetValue<T>(string key, T defaultValue, bool addDefaultValue)
    {
      if (playerPrefsHashtable.ContainsKey(key))
        return (T)(playerPrefsHashtable[key]);
      else
      {
        if (addDefaultValue)
        {
          playerPrefsHashtable.Add(key, defaultValue);
          playerPrefsChanged = true;
          return defaultValue;
        }
        else
          return defaultValue;
      }

    }

    /// <summary>
    /// Replaces any value of another type under the same key, and always marks the table dirty even
    /// if the value is unchanged.
    /// </summary>
    private void SetValue<T>(string key, T value)
    {
      if (!playerPrefsHashtable.ContainsKey(key))
        playerPrefsHashtable.Add(key, value);
      else
        playerPrefsHashtable[key] = value;
      playerPrefsChanged = true;
    }

    /// <summary>
    /// Backslashes are doubled first so a backslash already in the text can't be mistaken for an
    /// escape, then each separator gets a backslash. Example: a;b:c becomes a\;b\:c.
    /// </summary>
    private string EscapeNonSeparators(string inputToEscape, string[] separators)
    {
      inputToEscape = inputToEscape.Replace("\\", "\\\\");
      for (int i = 0; i < separators.Length; i++)
      {
        inputToEscape = inputToEscape.Replace(separators[i], "\\" + separators[i]);
      }
      return inputToEscape;
    }

    /// <summary>
    /// Undoes EscapeNonSeparators in reverse order: separators are unescaped first, then doubled
    /// backslashes collapse to one. Example: three backslashes and a semicolon become one backslash
    /// and a semicolon, the original text.
    /// </summary>
    private string DeEscapeNonSeparators(string inputToDeEscape, string[] separators)
    {
      for (int i = 0; i < separators.Length; i++)
      {
        inputToDeEscape = inputToDeEscape.Replace("\\" + separators[i], separators[i]);
      }
      inputToDeEscape = inputToDeEscape.Replace("\\\\", "\\");
      return inputToDeEscape;

    }

    /// <summary>
    /// Turns a stored type name and value text back into a boxed value of one of the five types the
    /// setters store. Any other name is logged and yields null.
    /// </summary>
    private object GetValueByType(string typeName, string value)
    {
      if (typeName == "System.String")
        return value.ToString();
      else if (typeName == "System.Int32")
        return Convert.ToInt32(value);
      else if (typeName == "System.Boolean")
        return Convert.ToBoolean(value);
      else if (typeName == "System.Single")
        return Convert.ToSingle(value);
      else if (typeName == "System.Int64")
        return Convert.ToInt64(value);
      else
        Debug.LogError("Unsupported type: " + typeName);
      return null;
    }
  }

  /// <summary>
  /// Preferences for one folder whose file name carries the current user name, so each user gets a
  /// separate file in the same folder.
  /// </summary>
  public class SharedPlayerPrefsByUser : SharedPlayerPrefsBase
  {
    public string UserName
    {
      get { return userName; }
      set
      {
        // Setting the same name again does nothing. A new name flushes the old file and loads the
        // new one through ReInit. Example: name p1 gives p1_PlayerPrefs.txt, and a null or empty
        // name returns to PlayerPrefs.txt.
        if (userName != value)
        {
          userName = value;
          string newFileName = string.Empty;
          if (string.IsNullOrEmpty(userName))
          {
            newFileName = defaultFileName;
          }
          else
          {
            newFileName = userName + "_" + defaultFileName;
          }

          if (fileName != newFileName)
          {
            fileName = newFileName;
            ReInit();
          }
        }
      }
    }

    /// <summary>
    /// Returns one shared instance per folder, creating and loading it on first use. Later calls
    /// with the same folder get the same object and its current user.
    /// </summary>
    public static SharedPlayerPrefsByUser Get(string folder)
    {
      if (!instances.ContainsKey(folder))
      {
        instances[folder] = new SharedPlayerPrefsByUser(folder);
      }

      return instances[folder];
    }

    private string defaultFileName = string.Empty;
    private string userName = string.Empty;

    private SharedPlayerPrefsByUser(string folder)
    {
      this.folder = folder;
      // Captures the base field's initial file name before any UserName change, as the base for
      // per-user names.
      defaultFileName = this.fileName;

      Init();
    }

    ~SharedPlayerPrefsByUser()
    {
      instances.Remove(folder);
    }

    static private Dictionary<string, SharedPlayerPrefsByUser> instances = new Dictionary<string, SharedPlayerPrefsByUser>();
  }

  /// <summary>
  /// Preferences shared by all users of a folder, kept in GlobalPlayerPrefs.txt. Its instance map
  /// is separate from the per-user one, so both kinds can exist for the same folder.
  /// </summary>
  public class SharedPlayerPrefsGlobal : SharedPlayerPrefsBase
  {
    public static SharedPlayerPrefsGlobal Get(string folder)
    {
      if (!instances.ContainsKey(folder))
      {
        instances[folder] = new SharedPlayerPrefsGlobal(folder);
      }

      return instances[folder];
    }

    private SharedPlayerPrefsGlobal(string folder)
    {
      this.folder = folder;
      this.fileName = "GlobalPlayerPrefs.txt";

      Init();
    }

    ~SharedPlayerPrefsGlobal()
    {
      instances.Remove(folder);
    }

    static private Dictionary<string, SharedPlayerPrefsGlobal> instances = new Dictionary<string, SharedPlayerPrefsGlobal>();
  }

  /// <summary>
  /// A text label whose size comes from a font provider, a maximal font size and optional width and
  /// height bounds. Its position is a pixel offset from the screen's lower left corner, shifted by
  /// the anchor.
  /// </summary>
  public class GUIText
  {
    public GUIText()
    {
      // The style starts black, unclipped and aligned to the default MiddleCenter anchor.
      Visible = true;

      style.normal.textColor = Color.black;
      style.clipping = TextClipping.Overflow;
      style.alignment = anchor;
    }

    /// <summary>
    /// Always maps to the middle row; Left and any other value give MiddleLeft.
    /// </summary>
    static private TextAnchor MapTextAlignment(TextAlignment alignment)
    {
      if (alignment == TextAlignment.Center)
        return TextAnchor.MiddleCenter;
      if (alignment == TextAlignment.Right)
        return TextAnchor.MiddleRight;
      else
        return TextAnchor.MiddleLeft;
    }

    /// <summary>
    /// Reads only the anchor's column; values outside the nine anchors fall back to Left.
    /// </summary>
    static public TextAlignment GetTextAlignment(TextAnchor anchor)
    {
      switch (anchor)
      {
        case TextAnchor.UpperCenter:
        case TextAnchor.MiddleCenter:
        case TextAnchor.LowerCenter:
          return TextAlignment.Center;

        case TextAnchor.UpperLeft:
        case TextAnchor.MiddleLeft:
        case TextAnchor.LowerLeft:
          return TextAlignment.Left;

        case TextAnchor.UpperRight:
        case TextAnchor.MiddleRight:
        case TextAnchor.LowerRight:
          return TextAlignment.Right;
      }

      return TextAlignment.Left;
    }

    /// <summary>
    /// Gets/sets the color of this text.
    /// </summary>
    /// <value>The color.</value>
    public Color Color
    {
      get { return style.normal.textColor; }
      set { style.normal.textColor = value; }
    }

    /// <summary>
    /// Gets/sets the anchor, the point of the text that is placed at the pixel offset.
    /// </summary>
    /// <value>The anchor.</value>
    public TextAnchor Anchor
    {
      get { return anchor; }
      set
      {
        // Style alignment follows the anchor only while Alignment was never set. Once it was, the
        // anchor moves the rect but not the text alignment inside it.
        if (anchor != value)
        {
          anchor = value;

          // Update the alignment too, unless an alignment was explicitly provided.
          if (!alignment.HasValue)
            style.alignment = value;
        }
      }
    }

    /// <summary>
    /// Gets/sets the alignment. By default, this is determined by the anchor and overrides it.
    /// </summary>
    public TextAlignment Alignment
    {
      get
      {
        // With no explicit alignment, reports the anchor's column, e.g. LowerRight gives Right.
        return alignment ?? GetTextAlignment(anchor);
      }
      set
      {
        // An explicit alignment is kept from then on and always placed in the middle row of the
        // style's alignment.
        if (alignment != value)
        {
          alignment = value;

          style.alignment = MapTextAlignment(value);
        }
      }
    }

    /// <summary>
    /// Gets/sets the font provider.
    /// </summary>
    /// <value>The font provider.</value>
    public FontProvider FontProvider
    {
      get { return fontProvider; }
      // The largest font is fetched only when a maximal font size is also known. MaximalFontSize
      // makes the same check, so the two can be set in either order.
      set
      {
        fontProvider = value;
        if (fontProvider != null)
        {
          if (maximalFontSize != null)
          {
            largestFontAllowed = fontProvider.GetFont((int)maximalFontSize);
            style.font = largestFontAllowed;
            needsSize = true;
          }

        }
        else
        {
          // Without a provider there is no largest font, so CalcSize yields a zero size.
          largestFontAllowed = null;
        }
      }
    }

    /// <summary>
    /// Gets/sets the font style.
    /// </summary>
    /// <value>The font style.</value>
    public FontStyle FontStyle
    {
      get { return style.fontStyle; }
      set { style.fontStyle = value; }
    }
    /// <summary>
    /// Gets/sets rich text state
    /// </summary>
    /// <value>The rich text state.</value>
    public bool RichText
    {
      get { return style.richText; }
      set { style.richText = value; }
    }
    /// <summary>
    /// Gets/sets the maximal font size this string can be rendered at.
    /// </summary>
    /// <value>The maximal size of the font.</value>
    public int? MaximalFontSize
    {
      get { return maximalFontSize; }
      set
      {
        if (maximalFontSize != value)
        {
          maximalFontSize = value;
          // Null clears the largest font, so CalcSize yields zero. largestFontAllowed is only set
          // together with a size, which keeps the int cast of maximalFontSize in CalcSize from
          // seeing null.
          if (maximalFontSize != null)
          {
            if (fontProvider != null)
            {
              largestFontAllowed = fontProvider.GetFont((int)maximalFontSize);
              style.font = largestFontAllowed;
              needsSize = true;
            }

          }
          else
          {
            largestFontAllowed = null;
          }
        }
      }
    }

    /// <summary>
    /// Gets/sets the maximum viable height; this will limit the font size that
    /// will be applied if this string is rendered exactly.
    /// </summary>
    public float? MaximalHeight
    {
      get { return maxHeight; }
      set
      {
        // A change between null and a value, or between values Mathf.Approximately treats as
        // different, marks the size stale; tiny float jitter does not.
        if (maxHeight.HasValue != value.HasValue || (maxHeight.HasValue && !Mathf.Approximately(maxHeight.Value, value.Value)))
        {
          maxHeight = value;
          needsSize = true;
        }
      }
    }

    /// <summary>
    /// Gets/sets word wrap.
    /// </summary>
    public bool WordWrap
    {
      get { return style.wordWrap; }
      set
      {
        if (style.wordWrap != value)
        {
          style.wordWrap = value;
          needsSize = true;
        }
      }
    }

    /// <summary>
    /// Gets/sets the maximum viable width; this will limit the font size that
    /// will be applied if this string is rendered exactly.
    /// </summary>
    public float? MaximalWidth
    {
      get { return maxWidth; }
      set
      {
        // Same comparison as MaximalHeight, for the width bound.
        if (maxWidth.HasValue != value.HasValue || (maxWidth.HasValue && !Mathf.Approximately(maxWidth.Value, value.Value)))
        {
          maxWidth = value;
          needsSize = true;
        }
      }
    }

    /// <summary>
    /// Gets/sets the screen height used for placement and font sizing
    /// purposes. If not set, this will return the actual screen height.
    /// </summary>
    public int ScreenHeight
    {
      // A positive override is used. Zero or negative removes it, and the live Screen.height is
      // read instead.
      get { return screenHeight ?? Screen.height; }
      set
      {
        if (value > 0)
          screenHeight = value;
        else
          screenHeight = null;
      }
    }

    /// <summary>
    /// Gets/sets the screen width used for placement and font sizing purposes.
    /// If not set, this will return the actual screen width.
    /// </summary>
    public int ScreenWidth
    {
      get { return screenWidth ?? Screen.width; }
      set
      {
        if (value > 0)
          screenWidth = value;
        else
          screenWidth = null;
      }
    }

    /// <summary>
    /// Gets the screen rect, measured from the lower left corner of the screen.
    /// </summary>
    public Rect ScreenRect
    {
      get
      {
        Rect rect = GUIRect;

        // Flips from top-based GUI coordinates to bottom-based ones: on a 1080 pixel screen, a
        // rect at y 100 with height 50 gives y 930.
        rect.y = ScreenHeight - (rect.y + rect.height);

        return rect;
      }
    }

    /// <summary>
    /// Gets the GUI rect, from the upper left corner by default
    /// and extending to the bottom right corner.
    /// </summary>
    public Rect GUIRect
    {
      get
      {
        // PixelOffset is measured from the bottom, so its y becomes a top-based y. Reading Size
        // here may trigger CalcSize.
        Rect rect = new Rect(
            PixelOffset.x,
            ScreenHeight - PixelOffset.y,
            Size.x,
            Size.y);

        // Shifts the rect so the anchor point sits at the offset. Example: screen height 1080,
        // offset (200, 300), size (100, 40) and MiddleCenter give x 150 and y 760. UpperLeft needs
        // no shift, so it has no branch.
        if (anchor == TextAnchor.LowerCenter)
        {
          rect.x -= rect.width / 2;
          rect.y -= rect.height;
        }
        else if (anchor == TextAnchor.LowerLeft)
        {
          rect.y -= rect.height;
        }
        else if (anchor == TextAnchor.LowerRight)
        {
          rect.x -= rect.width;
          rect.y -= rect.height;
        }
        else if (anchor == TextAnchor.MiddleCenter)
        {
          rect.x -= rect.width / 2;
          rect.y -= rect.height / 2;
        }
        else if (anchor == TextAnchor.MiddleLeft)
        {
          rect.y -= rect.height / 2;
        }
        else if (anchor == TextAnchor.MiddleRight)
        {
          rect.x -= rect.width;
          rect.y -= rect.height / 2;
        }
        else if (anchor == TextAnchor.UpperCenter)
        {
          rect.x -= rect.width / 2;
        }
        else if (anchor == TextAnchor.UpperRight)
        {
          rect.x -= rect.width;
        }

        return rect;
      }
    }

    /// <summary>
    /// The offset in pixels, measured from the lower left corner of the screen.
    /// </summary>
    public Vector2 PixelOffset { get; set; }

    /// <summary>
    /// Gets/sets if the text is visible.
    /// </summary>
    public bool Visible { get; set; }

    /// <summary>
    /// Gets/sets the text to be drawn.
    /// </summary>
    public string Text
    {
      get { return content.text; }
      set
      {
        content.text = value;
        // Even an unchanged string marks the size stale.
        needsSize = true;
      }
    }

    /// <summary>
    /// Calculates the bounding size of this string based on the maximal
    /// width and height and on the max font size.
    /// </summary>
    public void CalcSize()
    {
      // Starts from zero size and font size -1, so empty text or a missing font leaves those
      // values. needsSize is cleared so the Size getter does not call back in.
      size = Vector2.zero;
      actualFontSize = -1;
      needsSize = false;
      if (string.IsNullOrEmpty(content.text))
        return;
      if (largestFontAllowed == null)
        return;

      // Restores the largest font before measuring. Bounded paths pass float.MaxValue for the
      // unbounded dimension and receive actualFontSize through the out argument. With no bound the
      // style measures at the largest font, and actualFontSize stays -1.
      style.font = largestFontAllowed;
      if (maxHeight.HasValue && maxWidth.HasValue)
      {
        size = Calc.CalcSize(
            style, fontProvider, content.text, new Vector2((float)maxWidth, (float)maxHeight), (int)maximalFontSize,
            out actualFontSize);
      }
      else if (maxWidth.HasValue)
      {
        size = Calc.CalcSize(
            style, fontProvider, content.text, new Vector2((float)maxWidth, float.MaxValue), (int)maximalFontSize,
            out actualFontSize);
      }
      else if (maxHeight.HasValue)
      {
        size = Calc.CalcSize(
            style, fontProvider, content.text, new Vector2(float.MaxValue, (float)maxHeight), (int)maximalFontSize,
            out actualFontSize);
      }
      else
        size = style.CalcSize(content);
    }

    /// <summary>
    /// Renders the string
    /// </summary>
    public void Render()
    {
      // Skips invisible labels, empty text and a style without a font; GUIRect computes the size
      // lazily. The global:: prefix reaches Unity's GUI class past the TeldeTix.UnityEngine
      // namespace.
      if (!Visible || string.IsNullOrEmpty(content.text) || style.font == null)
        return;

      global::UnityEngine.GUI.Label(GUIRect, content.text, style.Internal);
    }

    /// <summary>
    /// Gets the bounding size of this string.
    /// </summary>
    /// <value>The size.</value>
    public Vector2 Size
    {
      get
      {
        // Recomputes only after a change has marked the size stale.
        if (needsSize)
        {
          needsSize = false;
          CalcSize();
        }
        return size;
      }
    }

    /// <summary>
    /// Gets the actual size of the font in the X dimension.
    /// </summary>
    /// <value>The size of the font in the X direction.</value>
    public int ActualFontSize
    {
      get
      {
        // Same lazy recompute as Size. Stays -1 when no width or height bound is set, or when the
        // text or font is missing.
        if (needsSize)
        {
          needsSize = false;
          CalcSize();
        }
        return actualFontSize;
      }
    }

    private GUIContent content = new GUIContent();
    private TeldeTix.UnityEngine.GUIStyle style = new TeldeTix.UnityEngine.GUIStyle();
    private FontProvider fontProvider;
    private int? maximalFontSize;
    /// <summary>
    /// Font at maximalFontSize from fontProvider; it is non-null only while both are set.
    /// </summary>
    private TeldeTix.UnityEngine.Font largestFontAllowed = null;
    private int actualFontSize = -1;
    private TextAnchor anchor = TextAnchor.MiddleCenter;
    private float? maxHeight;
    private float? maxWidth;
    private Vector2 size = Vector2.zero;
    /// <summary>
    /// Set by each change that affects measuring. The Size and ActualFontSize getters clear it and
    /// call CalcSize.
    /// </summary>
    private bool needsSize = false;
    /// <summary>
    /// Null means the text alignment follows the anchor.
    /// </summary>
    private TextAlignment? alignment = null;
    private int? screenHeight;
    private int? screenWidth;
  }
}
