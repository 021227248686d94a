// Stands in for the game host's start: loads a mod folder (About, Defs, Assemblies), binds the
// [DefOf] classes, runs the [StaticConstructorOnStartup] classes, and starts, saves and loads games.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using RimWorld;

namespace Verse
{
    public static class Host
    {
        internal static readonly List<Def> defs = new List<Def>();
        internal static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();
        private static readonly List<Assembly> assemblies = new List<Assembly> { typeof(Host).Assembly };
        public static string ModName;

        public static void LoadMod(string modFolder)
        {
            var about = new XmlDocument();
            about.Load(Path.Combine(modFolder, "About", "About.xml"));
            ModName = about.DocumentElement["name"]?.InnerText;
            foreach (string file in Directory.GetFiles(Path.Combine(modFolder, "Assemblies"), "*.dll"))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
                assemblies.Add(loaded ?? Assembly.LoadFrom(file));
            }
            ModTypes = assemblies.Distinct().Where(a => a.GetName().Name != "0Harmony").SelectMany(a => a.GetTypes()).ToList();
            string hostFolder = Path.GetDirectoryName(typeof(Host).Assembly.Location);
            var keyedDoc = new XmlDocument();
            keyedDoc.Load(Path.Combine(hostFolder, "Keyed.xml"));
            foreach (XmlElement entry in keyedDoc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                keyed[entry.Name] = entry.InnerText;
            }
            LoadDefs(Directory.GetFiles(Path.Combine(hostFolder, "Defs"), "*.xml")
                .Concat(Directory.GetFiles(Path.Combine(modFolder, "Defs"), "*.xml")));
            foreach (Type type in ModTypes.Where(type => type.IsDefined(typeof(DefOf))))
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    // The first def of the field's type with the field's name is taken, and a
                    // missing one throws; RimWorld's DefOf binding logs an error and leaves the
                    // field null.
                    field.SetValue(null, defs.First(def => field.FieldType.IsInstanceOfType(def) && def.defName == field.Name));
                }
            }
            foreach (Type type in ModTypes.Where(type => type.IsDefined(typeof(StaticConstructorOnStartupAttribute))))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }
        }

        // A new game: every GameComponent subclass is created through its (Game) constructor.
        public static Game NewGame()
        {
            Game game = MakeGame();
            game.components.ForEach(component => component.StartedNewGame());
            return game;
        }

        // Maps are not saved: a loaded game starts with none.
        public static void SaveGame(string path) => Scribe.Save(path, Current.Game);

        public static Game LoadGame(string path)
        {
            Game game = MakeGame();
            Scribe.Load(path, game);
            game.components.ForEach(component => component.LoadedGame());
            return game;
        }

        private static Game MakeGame()
        {
            Current.Game = new Game();
            Current.Game.components = ModTypes.Where(type => type.IsSubclassOf(typeof(GameComponent)) && !type.IsAbstract)
                .Select(type => (GameComponent)Activator.CreateInstance(type, Current.Game)).ToList();
            return Current.Game;
        }

        // The host's and the mod's types, read once when the mod is loaded.
        private static List<Type> ModTypes;

        public static Type FindType(string name) => ModTypes.FirstOrDefault(type => type.FullName == name || type.Name == name);

        // Creates every def first, so that fields can then refer to any def by its defName.
        private static void LoadDefs(IEnumerable<string> files)
        {
            var elements = new List<(Def def, XmlElement element)>();
            foreach (string file in files)
            {
                var doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlElement element in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    // Every top-level element becomes a def, so an Abstract def is created too and
                    // ParentName is ignored, with nothing inherited; RimWorld skips abstract defs
                    // and copies in the parent's fields.
                    var def = (Def)Activator.CreateInstance(TypeOf(element, element.Name));
                    def.defName = element["defName"].InnerText;
                    defs.Add(def);
                    elements.Add((def, element));
                }
            }
            foreach ((Def def, XmlElement element) in elements)
            {
                Fill(def, element);
            }
        }

        private static Type TypeOf(XmlElement element, string fallback) =>
            FindType(element.HasAttribute("Class") ? element.GetAttribute("Class") : fallback);

        private static void Fill(object target, XmlElement element)
        {
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
            {
                // An element with no matching field throws here; RimWorld logs an XML error and
                // goes on loading.
                FieldInfo field = target.GetType().GetField(child.Name)
                    ?? throw new InvalidDataException($"{target.GetType().Name} has no field {child.Name}");
                field.SetValue(target, Parse(field.FieldType, child));
            }
        }

        private static object Parse(Type type, XmlElement element)
        {
            string text = element.InnerText.Trim();
            if (typeof(Def).IsAssignableFrom(type))
            {
                return defs.First(def => type.IsInstanceOfType(def) && def.defName == text);
            }
            if (type == typeof(Type))
            {
                return FindType(text);
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (XmlElement li in element.ChildNodes.OfType<XmlElement>())
                {
                    list.Add(Parse(type.GetGenericArguments()[0], li));
                }
                return list;
            }
            if (type.IsClass && type != typeof(string))
            {
                object value = Activator.CreateInstance(element.HasAttribute("Class") ? FindType(element.GetAttribute("Class")) : type);
                Fill(value, element);
                return value;
            }
            return ParseHelper.FromString(text, type);
        }
    }

    public static class ParseHelper
    {
        public static string ToText(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        // Plain values, enums, named static values such as North, and "(a, b, c)" or "a~b" tuples
        // given to the type's constructor.
        public static object FromString(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }
            if (type.IsPrimitive || type == typeof(string))
            {
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            FieldInfo named = type.GetField(text, BindingFlags.Public | BindingFlags.Static);
            if (named != null)
            {
                return named.GetValue(null);
            }
            string[] parts = text.Trim('(', ')').Split(',', '~');
            ParameterInfo[] parameters = type.GetConstructors().Select(c => c.GetParameters())
                .First(ps => ps.Length >= parts.Length && ps.Count(p => !p.IsOptional) <= parts.Length);
            return Activator.CreateInstance(type, parameters.Select((p, i) => i < parts.Length
                ? Convert.ChangeType(parts[i].Trim(), p.ParameterType, CultureInfo.InvariantCulture)
                : p.DefaultValue).ToArray());
        }
    }
}
