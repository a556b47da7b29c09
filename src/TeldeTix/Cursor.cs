/*
 * Draws a software cursor with OnGUI in place of the system pointer, keeping one texture and
 * hotspot offset per cursor type. A single persistent instance is kept: Instance creates a hidden
 * GameObject on first use, while Awake adopts the first copy placed in a scene and destroys later
 * duplicates. Setting CurrentType hides the system cursor and enables per-frame updates for a type
 * with a loaded texture, and restores the system cursor for Default. Every scene load resets the
 * type to Default.
 */
using System;

using UnityEngine;

namespace TeldeTix
{
/// <summary>
/// 鼠标样式类,可以设置为显示不同的鼠标样子.之所以和Input.CursorLocked分开是因为要实现
/// 输入事件和显示事件分离.
/// </summary>
public class Cursor : MonoBehaviour
{
	/// <summary>
	/// 鼠标类型.
	/// </summary>
	public enum TypeEnum
	{
		Default = 0,
		Hand,
		TrackNorthSouth,
		TrackWestEast,
		/// <summary>
		/// Count is not a cursor; it sizes cursorData, and the CurrentType setter rejects it.
		/// </summary>
		Count
	};


	/// <summary>
	/// 鼠标信息结构体.
	/// </summary>
	private struct CursorData
	{
		public Texture texture;
		/// <summary>
		/// Hotspot position inside the texture, in pixels; it is subtracted from the mouse position
		/// so that this point sits under the pointer.
		/// </summary>
		public Vector2 activePointOffset;
	};

	/// <summary>
	/// Cursor instance singleton.
	/// </summary>
	private static Cursor instance = null;
	/// <summary>
	/// Instance tests this field, not instance, to decide whether it must create a host object.
	/// </summary>
	private static GameObject instanceObject = null;
	
	private Cursor() {}

	/// <summary>
	/// 鼠标信息.
	/// </summary>
	private CursorData[] cursorData = new CursorData[(int)TypeEnum.Count];

	/// <summary>
	/// 当前鼠标类型.
	/// </summary>
	private TypeEnum currentType;

	/// <summary>
	/// 当前鼠标的显示区域.
	/// </summary>
	private Rect cursorRect = new Rect(
		                          0.0f,
		                          0.0f,
		                          0.0f,
		                          0.0f
	                          );

	/// <summary>
	/// 对象是否为当前活动实例对象.
	/// </summary>
	private bool isActiveInstance = false;

	/// <summary>
	/// 游戏对象第一次启动时,初始化所有变量.
	/// </summary>
	private void Start()
	{                                                                                                                     
		// Textures load through this namespace's Resources, which tries its asset bundle before
		// Unity's Resources. If that bundle is not loaded yet it logs an error and returns null,
		// leaving this type without a texture.
		cursorData[(int)TypeEnum.Hand].texture =
			Resources.Load<Texture>("gui/Cursors/hand");


		cursorData[(int)TypeEnum.Hand    ].activePointOffset = new Vector2(5.0f, 2.0f);

		cursorData[(int)TypeEnum.TrackNorthSouth].texture =
			Resources.Load<Texture>("gui/Cursors/track_ns");

		cursorData[(int)TypeEnum.TrackNorthSouth].activePointOffset = new Vector2(15.0f, 15.0f);

		cursorData[(int)TypeEnum.TrackWestEast].texture =
			Resources.Load<Texture>("gui/Cursors/track_we");

		cursorData[(int)TypeEnum.TrackWestEast].activePointOffset = new Vector2(15.0f, 15.0f);

		// Default has no texture because the system cursor shows it instead.
		cursorData[(int)TypeEnum.Default].activePointOffset = new Vector2(0.0f, 0.0f);
	}

	/// <summary>
	/// 每帧调用一次.
	/// </summary>
	private void Update()
	{
		// 更新鼠标位置.
		Vector3 mousePos = global::UnityEngine.Input.mousePosition;
		// Converts Input's bottom-left origin to GUI's top-left origin by flipping y against
		// Screen.height. For example, the mouse at (100, 50) on a 600-pixel-high screen with
		// offset (15, 15) gives a rect origin of (85, 535).
		cursorRect.x = mousePos.x -
			cursorData[(int)currentType].activePointOffset.x;

		cursorRect.y = Screen.height -
			mousePos.y - cursorData[(int)currentType].activePointOffset.y;
	}

	/// <summary>
	/// 静态属性,使外部获得实例.
	/// </summary>
	public static Cursor Instance
	{
		get
		{
			if(instanceObject == null)
			{ 
				instanceObject = new GameObject("Cursor Instance");
				DontDestroyOnLoad(instanceObject);

				// AddComponent runs Awake before returning, and Awake adopts this component
				// because instance is still null, so this assignment stores the same object.
				instance = instanceObject.AddComponent(typeof(Cursor)) as Cursor;

				instance.isActiveInstance = true;
			}
			
			return instance;
		}
	}

	/// <summary>
	/// Awake this instance.
	/// </summary>
	private void Awake()
	{
		// The first copy to wake becomes the persistent instance and loads its cursor data at
		// once. A later copy that is not the active one destroys its own GameObject.
		if(instance == null)
		{
			instanceObject = gameObject;
			DontDestroyOnLoad(instanceObject);
			instance = this;
			isActiveInstance = true;
			Start();
		}
		else if(!isActiveInstance)
		{
			Debug.Log("Destroying duplicated Cursor object");
			Destroy(gameObject);
		}
	}

	/// <summary>
	/// 当前鼠标代表的状态
	/// </summary>
	public TypeEnum CurrentType
	{
		set
		{
			// Repeated values and Count are ignored, so nothing below runs twice for the same
			// type.
			if(currentType == value || value == TypeEnum.Count)
				return;

			currentType = value;

			if(currentType != TypeEnum.Default)
			{
				// A type whose texture failed to load is recorded, but it neither hides the system
				// cursor nor resizes the draw rect.
				if(cursorData[(int)currentType].texture != null)
				{
					global::UnityEngine.Cursor.visible = false;
					this.enabled = true;
	
					// 记录鼠标区域大小.
					cursorRect.width  = cursorData[(int)currentType].texture.width;
					cursorRect.height = cursorData[(int)currentType].texture.height;
				}
			}
			else
			{
				global::UnityEngine.Cursor.visible = true;
				// Disabling the component stops Unity from calling Update and OnGUI, so nothing is
				// drawn while the system cursor shows.
				this.enabled = false;
			}

			// 调用一次 Update 以避免鼠标不同步.
			Update();
		}
		get
		{
			return currentType;
		}
	}

	/// <summary>
	/// 用于在 OnGUI 函数中渲染鼠标.
	/// </summary>
	private void OnGUI()
	{
		if(currentType != TypeEnum.Default)
		{
			// A low GUI depth draws the cursor above OnGUI content that uses a higher depth.
			global::UnityEngine.GUI.depth = -2001;
			global::UnityEngine.GUI.DrawTexture(cursorRect,
			                cursorData[(int)currentType].texture);
		}
	}

	/// <summary>
	/// 当前鼠标的大小.
	/// </summary>
	public Vector2 Size
	{
		get
		{
			// Returns zero when the current type has no texture, as with Default.
			Texture cursorTexture = cursorData[(int)currentType].texture;
			Vector2 size = new Vector2(0.0f, 0.0f);
			
			if(cursorTexture != null)
			{
				size.x = cursorTexture.width;
				size.y = cursorTexture.height;
			}
			
			return size;
		}
	}

	/// <summary>
	/// 当前鼠标的偏移.
	/// </summary>
	public Vector2 ActivePointOffset
	{
		get
		{
			return cursorData[(int)currentType].activePointOffset;
		}
	}

	/// <summary>
	/// 更新函数,若场景已加载,将鼠标设置为默认样式.
	/// </summary>
	/// <param name='level'>
	/// 当前场景.
	/// </param>
	private void OnLevelWasLoaded(int level)
	{
		CurrentType = TypeEnum.Default;
	}
}

}
