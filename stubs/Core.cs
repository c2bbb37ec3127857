/*
 * Stand-in for Verse's core helpers: the log, on-screen messages (kept so a caller can read them),
 * keyed-text translation, string and collection extensions, and the DefOf and
 * StaticConstructorOnStartup attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute
    {
    }

    public static class Log
    {
        /// <summary>Every line logged since the process started, warnings prefixed "Warning: ".</summary>
        public static readonly List<string> Lines = new List<string>();

        public static void Message(string text) => Add(text);

        public static void Warning(string text) => Add("Warning: " + text);

        public static void Error(string text) => Add("Error: " + text);

        private static void Add(string line)
        {
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }

    public static class Translator
    {
        /// <summary>Keyed texts of the game and of the loaded mods, filled by the loader.</summary>
        public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();

        public static string Translate(this string key, params object[] args)
        {
            if (!Keyed.TryGetValue(key, out string text))
            {
                Log.Warning("Translation key is missing: " + key);
                text = key;
            }

            for (int i = 0; i < args.Length; i++)
            {
                text = text.Replace("{" + i + "}", args[i]?.ToString());
            }

            return text;
        }
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);

        public static string CapitalizeFirst(this string s) =>
            s.NullOrEmpty() ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        public static string TrimEndNewlines(this string s) => s.TrimEnd('\r', '\n');
    }

    public static class GenCollection
    {
        public static bool NullOrEmpty<T>(this IEnumerable<T> list) => list == null || !list.Any();

        public static bool Empty<T>(this IEnumerable<T> list) => !list.Any();
    }

    public class MessageTypeDef : Def
    {
    }

    public static class Messages
    {
        /// <summary>Every message shown, in order, so a caller can read what a player saw.</summary>
        public static readonly List<string> Shown = new List<string>();

        public static void Message(string text, MessageTypeDef type, bool historical = true)
        {
            Shown.Add(text);
        }
    }
}

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute
    {
    }
}
