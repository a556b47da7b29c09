/*
 * Replaces the text, sprite or texture of a UI component with a localized value. Each component
 * subscribes to LocalizationProvider.CurrentLanguageChanged in Awake, loads its key once in Start,
 * and unsubscribes in OnDestroy. LoadKey uses the first Text, Image or RawImage it finds on the
 * GameObject and passes the serialized key to the matching Apply. A key that is not fully
 * qualified is prefixed with the object's hierarchy path from GetFullyQualifiedName. Other code
 * can call the public Apply overloads directly, and the key wrapper struct it passes decides
 * whether that prefix is built.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TeldeTix
{
    public class Localized : MonoBehaviour
    {
        // NOTE: struct created so that it is easier to find where the string variable is needed without having to lookup whether the method is for Font and not Image
        public struct NotFullyQualifiedKey
        {
            public readonly string Value;
            public NotFullyQualifiedKey(string value) { this.Value = value; }

            public static implicit operator string(NotFullyQualifiedKey key) { return key.Value; }
            /// <summary>
            /// Conversion from string is explicit, so a caller must state which kind of key it
            /// means; conversion back to string stays implicit.
            /// </summary>
            public static explicit operator NotFullyQualifiedKey(string value) { return new NotFullyQualifiedKey(value); }
        }

        // NOTE: struct created so that it is easier to find where the string variable is needed without having to lookup whether the method is for Font and not Image
        public struct FullyQualifiedKey
        {
            public readonly string Value;
            public FullyQualifiedKey(string value) { this.Value = value; }

            public static implicit operator string(FullyQualifiedKey key) { return key.Value; }
            public static explicit operator FullyQualifiedKey(string value) { return new FullyQualifiedKey(value); }
        }

        /// <summary>
        /// With keyIsFullyQualified false this is only a suffix, appended after the object's
        /// hierarchy path to form the lookup key.
        /// </summary>
        [SerializeField] private string key;
        [SerializeField] private bool keyIsFullyQualified = true;
        /// <summary>
        /// Holds the text as first seen before any replacement, so an empty key keeps resolving
        /// against the authored text and not against a value already swapped in.
        /// </summary>
        private string originalText;

        private void Awake()
        {
            // The event is static, so the subscription here must be paired with the removal in
            // OnDestroy; otherwise a destroyed component would stay referenced and still be called
            // on each language change.
            LocalizationProvider.CurrentLanguageChanged += this.LoadKey;
        }
        private void Start()
        {
            // Start performs the first load, but only when Singleton<LocalizationProvider>.IsAlive
            // is true.
            if (Singleton<LocalizationProvider>.IsAlive)
                this.LoadKey();
        }
        private void OnDestroy()
        {
            LocalizationProvider.CurrentLanguageChanged -= this.LoadKey;
        }

        /// <summary>
        /// Builds the lookup key in one of three ways. A key that is not fully qualified gets the
        /// path prefix. An empty fully qualified key falls back to originalText, or to the current
        /// text, so the text itself acts as the key: key "" with text "Play" looks up "Play".
        /// Otherwise the key is used as given. The text is replaced only when the lookup returns a
        /// non-empty value that differs from that key.
        /// </summary>
        private static void Apply(Text text, string key, bool keyIsFullyQualified, string originalText = null)
        {
            string value = key;
            if (!keyIsFullyQualified)
            {
                // Example: key "Label" on an object named "Menu Button" under "Canvas" gives
                // "Canvas.MenuButton.Label"; an empty key gives just "Canvas.MenuButton".
                value = Localized.GetFullyQualifiedName(text.transform, true, key);
            }
            else if (String.IsNullOrEmpty(key))
            {
                value = originalText ?? text.text;
            }
            string valueOverride = LocalizationProvider.GetLocalizedValue(value);
            if (!String.IsNullOrEmpty(valueOverride) && value != valueOverride)
            {
                text.text = valueOverride;
            }
        }
        public static void Apply(Text text, FullyQualifiedKey key)
        {
            Localized.Apply(text, key.Value, true);
        }
        public static void Apply(Text text, NotFullyQualifiedKey key)
        {
            Localized.Apply(text, key.Value, false);
        }
        /// <summary>
        /// Unlike the Text version, there is no fallback for an empty key. The looked-up value is
        /// treated as a Resources path and loaded as a Sprite. If loading returns null, the current
        /// sprite is kept.
        /// </summary>
        private static void Apply(Image image, string key, bool keyIsFullyQualified)
        {
            string value = keyIsFullyQualified ? key : Localized.GetFullyQualifiedName(image.transform, true, key);
            string valueOverride = LocalizationProvider.GetLocalizedValue(value);
            if (!String.IsNullOrEmpty(valueOverride) && value != valueOverride)
            {
                Sprite sprite = Resources.Load<Sprite>(valueOverride);
                if (sprite != null)
                {
                    image.sprite = sprite;
                }
            }
        }
        public static void Apply(Image image, FullyQualifiedKey key)
        {
            Localized.Apply(image, key.Value, true);
        }
        public static void Apply(Image image, NotFullyQualifiedKey key)
        {
            Localized.Apply(image, key.Value, false);
        }
        /// <summary>
        /// Same flow as the Image version, but loads a Texture and assigns it to the RawImage.
        /// </summary>
        private static void Apply(RawImage rawImage, string key, bool keyIsFullyQualified)
        {
            string value = keyIsFullyQualified ? key : Localized.GetFullyQualifiedName(rawImage.transform, true, key);
            string valueOverride = LocalizationProvider.GetLocalizedValue(value);
            if (!String.IsNullOrEmpty(valueOverride) && value != valueOverride)
            {
                Texture texture = Resources.Load<Texture>(valueOverride);
                if (texture != null)
                {
                    rawImage.texture = texture;
                }
            }
        }
        public static void Apply(RawImage rawImage, FullyQualifiedKey key)
        {
            Localized.Apply(rawImage, key.Value, true);
        }
        public static void Apply(RawImage rawImage, NotFullyQualifiedKey key)
        {
            Localized.Apply(rawImage, key.Value, false);
        }

        /// <summary>
        /// Components are tried in the order Text, Image, RawImage, and only the first one found is
        /// localized. A GameObject with none of them is left untouched.
        /// </summary>
        private void LoadKey()
        {
            Text text = this.GetComponent<Text>();
            if (text != null)
            {
                // Because the test is IsNullOrEmpty, a text that started empty is captured again
                // on every call until it holds something.
                if (String.IsNullOrEmpty(this.originalText))
                    this.originalText = text.text;
                Localized.Apply(text, this.key, this.keyIsFullyQualified, this.originalText);
                return;
            }
            Image image = this.GetComponent<Image>();
            if (image != null)
            {
                Localized.Apply(image, this.key, this.keyIsFullyQualified);
                return;
            }

            RawImage rawImage = this.GetComponent<RawImage>();
            if (rawImage != null)
            {
                Localized.Apply(rawImage, this.key, this.keyIsFullyQualified);
                return;
            }
        }

        /// <summary>
        /// Walks from the given transform up to the root, inserting each name at the front with a
        /// dot in between, so the result reads root first. With removeSpaces set, every whitespace
        /// character is dropped from each name.
        /// </summary>
        public static string GetFullyQualifiedName(Transform transform, bool removeSpaces, string postfix = null)
        {
            var builder = new StringBuilder();
            do
            {
                if (builder.Length != 0)
                {
                    builder.Insert(0, '.');
                }
                if (!removeSpaces)
                {
                    builder.Insert(0, transform.name);
                }
                else
                {
                    string name = transform.name;
                    // Iterating backwards while inserting at position 0 keeps the characters of
                    // the name in their original order.
                    for (int i = name.Length - 1; i >= 0; i--)
                    {
                        if (!Char.IsWhiteSpace(name[i]))
                        {
                            builder.Insert(0, name[i]);
                        }
                    }
                }
                transform = transform.parent;
            }
            while (transform != null);

            // The dot and the postfix are added only for a non-empty postfix, so the bare path
            // carries no trailing dot.
            if (!String.IsNullOrEmpty(postfix))
            {
                builder.Append('.');
                builder.Append(postfix);
            }

            return builder.ToString();
        }
    }
}
