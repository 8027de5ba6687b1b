// Stand-in for the Unity Localization package: Locale, LocaleIdentifier and LocalizationSettings (locales pt-BR, es, en).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.Localization
{
    [Serializable]
    public struct LocaleIdentifier : IEquatable<LocaleIdentifier>
    {
        private readonly string m_Code;
        public LocaleIdentifier(string code) { m_Code = code ?? ""; }
        public LocaleIdentifier(CultureInfo culture) { m_Code = culture?.Name ?? ""; }
        public string Code => m_Code ?? "";
        public CultureInfo CultureInfo { get { try { return string.IsNullOrEmpty(Code) ? null : CultureInfo.GetCultureInfo(Code); } catch { return null; } } }
        public static implicit operator LocaleIdentifier(string code) => new LocaleIdentifier(code);
        public static implicit operator LocaleIdentifier(CultureInfo culture) => new LocaleIdentifier(culture);
        public static bool operator ==(LocaleIdentifier a, LocaleIdentifier b) => a.Equals(b);
        public static bool operator !=(LocaleIdentifier a, LocaleIdentifier b) => !a.Equals(b);
        public bool Equals(LocaleIdentifier other) => string.Equals(Code, other.Code, StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is LocaleIdentifier l && Equals(l);
        public override int GetHashCode() => Code.GetHashCode();
        public override string ToString()
        {
            var ci = CultureInfo;
            return ci != null ? ci.EnglishName + "(" + Code + ")" : Code;
        }
    }

    public class Locale : ScriptableObject, IComparable<Locale>
    {
        public LocaleIdentifier Identifier { get; set; }
        public string LocaleName { get => string.IsNullOrEmpty(m_LocaleName) ? Identifier.ToString() : m_LocaleName; set => m_LocaleName = value; }
        private string m_LocaleName;
        public int CompareTo(Locale other) => other == null ? 1 : string.Compare(LocaleName, other.LocaleName, StringComparison.Ordinal);
        public override string ToString() => LocaleName;
    }
}

namespace UnityEngine.Localization.Settings
{
    public interface ILocalesProvider
    {
        List<Locale> Locales { get; }
        Locale GetLocale(LocaleIdentifier id);
        void AddLocale(Locale locale);
        bool RemoveLocale(Locale locale);
    }

    [Serializable]
    public class LocalesProvider : ILocalesProvider
    {
        private readonly List<Locale> m_Locales = new List<Locale>();
        public List<Locale> Locales => m_Locales;
        public Locale GetLocale(LocaleIdentifier id)
        {
            foreach (var l in m_Locales) if (l && l.Identifier == id) return l;
            return null;
        }
        public void AddLocale(Locale locale) { if (locale != null && GetLocale(locale.Identifier) == null) m_Locales.Add(locale); }
        public bool RemoveLocale(Locale locale) => m_Locales.Remove(locale);
    }

    public class LocalizationSettings : ScriptableObject
    {
        private static LocalesProvider s_Provider;
        private static Locale s_Selected;

        /// <summary>Default locales: pt-BR, es and en (pt-BR selected).</summary>
        internal static void ResetState()
        {
            s_Provider = new LocalesProvider();
            foreach (var code in new[] { "pt-BR", "es", "en" })
            {
                var l = (Locale)Activator.CreateInstance(typeof(Locale), true);
                l.Identifier = new LocaleIdentifier(code);
                var ci = l.Identifier.CultureInfo;
                l.name = l.LocaleName = ci != null ? ci.EnglishName + " (" + code + ")" : code;
                s_Provider.AddLocale(l);
            }
            s_Selected = s_Provider.Locales[0];
        }
        private static LocalesProvider Provider { get { if (s_Provider == null) ResetState(); return s_Provider; } }
        /// <summary>
        /// In this stub the available locales are built on first access from three fixed entries
        /// (pt-BR, es and en, in that order), whereas in Unity they come from the project's
        /// localization settings; assigning a provider replaces them, and ResetState brings back
        /// the fixed three.
        /// </summary>
        public static LocalesProvider AvailableLocales { get => Provider; set => s_Provider = value; }
    }
}
