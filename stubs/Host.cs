/*
 * A stand-in for the game's own start-up, not the game: loads a mod's Defs, binds its DefOf
 * classes, runs its start-up classes, then starts a new game with one map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public static class Host
    {
        public static void Start(string modFolder, Assembly modAssembly)
        {
            foreach (string file in Directory.GetFiles(Path.Combine(modFolder, "Defs"), "*.xml", SearchOption.AllDirectories))
                foreach (XElement element in XDocument.Load(file).Root.Elements())
                    LoadDef(element, modAssembly);

            foreach (Type defOf in modAssembly.GetTypes().Where(t => t.IsDefined(typeof(DefOf))))
                foreach (FieldInfo field in defOf.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => typeof(Def).IsAssignableFrom(f.FieldType)))
                    field.SetValue(null, DatabaseOf(field.FieldType).GetMethod("GetNamed").Invoke(null, new object[] { field.Name, true }));

            // A static constructor runs once a process, so the mod's start-up code does too.
            foreach (Type type in modAssembly.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartup))))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);

            Find.TickManager = new TickManager();
            Find.WindowStack = new WindowStack();
            Find.CurrentMap = new Map();
            Event.current = new Event();
            GameOutput.Lines.Clear();
        }

        /// <summary>Fields are set by element name; elements the def type lacks are skipped.</summary>
        private static void LoadDef(XElement element, Assembly modAssembly)
        {
            Type type = typeof(Def).Assembly.GetTypes().FirstOrDefault(t => t.Name == element.Name.LocalName && typeof(Def).IsAssignableFrom(t));
            if (type == null) return;
            Def def = (Def)Activator.CreateInstance(type);
            foreach (XElement child in element.Elements())
            {
                FieldInfo field = type.GetField(child.Name.LocalName);
                if (field == null) continue;
                field.SetValue(def, field.FieldType == typeof(Type)
                    ? modAssembly.GetType(child.Value) ?? typeof(Def).Assembly.GetType(child.Value, true)
                    : field.FieldType.IsEnum ? Enum.Parse(field.FieldType, child.Value)
                    : Convert.ChangeType(child.Value, field.FieldType, CultureInfo.InvariantCulture));
            }
            DatabaseOf(type).GetMethod("Add").Invoke(null, new object[] { def });
        }

        private static Type DatabaseOf(Type defType) => typeof(DefDatabase<>).MakeGenericType(defType);
    }

    /// <summary>What the game would show or play, a line each, printed and kept.</summary>
    public static class GameOutput
    {
        public static readonly List<string> Lines = new List<string>();

        public static void Show(string line)
        {
            Console.WriteLine(line);
            Lines.Add(line);
        }
    }
}
