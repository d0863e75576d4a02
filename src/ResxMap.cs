/*
 * An MSBuild task that finds every compiled .resources file under the obj folder and collects its
 * bitmap entries as base64 strings keyed by resource base name and entry name. It then generates
 * C# sources into obj/TorlerelResxMapGenerator: a ResxMap class holding that dictionary, plus
 * ComponentResourceManager and ResourceManager classes that shadow the framework types of the same
 * names. At run time these subclasses check ResxMap first and build the Bitmap from the embedded
 * bytes, falling back to base.GetObject for anything else. The .resources files must already exist
 * when the task runs; with none, the generated dictionary is empty and every lookup falls through
 * to the base class.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Resources.Extensions;
using System.Text;
using System.Text.RegularExpressions;


namespace Torlerel.ResxMapGenerator
{
    public class TorlerelResxMapGeneratorTask : Task
    {
        /// <summary>
        /// Because these properties are marked Required, MSBuild reports an error and never calls
        /// Execute when the project leaves one unset.
        /// </summary>
        [Required]
        public string ProjectDirectory { get; set; }
        /// <summary>
        /// Root of the recursive .resources search and parent of the output folder.
        /// </summary>
        [Required]
        public string ProjectObjDirectory { get; set; }
        [Required]
        public string ProjectName { get; set; }

        public override bool Execute()
        {
            // For example, a project named My-App 2 becomes the namespace My_App_2, and 3D.Tools
            // becomes _3D.Tools.
            try
            {
                // The project name becomes the namespace of the generated code, so characters that
                // an identifier can't hold, such as spaces and hyphens, are replaced with underscores,
                // and an underscore goes before a part that begins with a digit.
                ResxMapProcessor.ProcessResourcesFiles(ProjectDirectory, ProjectObjDirectory, Regex.Replace(ProjectName, @"[^\w.]|(?<=^|\.)(?=\d)", "_"));
                return true;
            }
            catch (Exception ex)
            {
                // Any failure is logged as a build error instead of escaping, and returning false
                // makes MSBuild fail the build.
                Log.LogErrorFromException(ex);
                return false;
            }
        }
    }

    internal static class ResxMapProcessor
    {
        public static void ProcessResourcesFiles(string projectDirectory, string objPath, string projectName)
        {
            string savePath = Path.Combine(objPath, "TorlerelResxMapGenerator");
            if (!Directory.Exists(savePath))
            {
                Directory.CreateDirectory(savePath);
            }

            // 搜索所有 .resources 文件
            string[] resourceFiles = Directory.GetFiles(objPath, "*.resources", SearchOption.AllDirectories);
            // One builder collects the entries of every file, so all resources end up in a single
            // dictionary. Keys must be unique across files, or the generated initializer's Add
            // throws the first time ResxMap is used.
            StringBuilder sb = new StringBuilder();

            foreach (string file in resourceFiles)
            {
                ProcessResourcesFile(file, sb);
            }

            GenerateCsFile(savePath, projectName, sb.ToString());
            ReplacePropertiesResourcesDesignerCS(projectDirectory);
        }

        private static void ProcessResourcesFile(string file, StringBuilder sb)
        {
            // Enumerating this reader deserializes the value of every entry, not only the bitmaps,
            // so an entry that can't be deserialized throws and fails the task.
            using (var resourceReader = new DeserializingResourceReader(file))
            {
                // For obj/Debug/MyApp.Form1.resources this gives MyApp.Form1, which is the
                // BaseName a resource manager for that form carries at run time.
                string baseName = Path.GetFileNameWithoutExtension(file);
                foreach (DictionaryEntry item in resourceReader)
                {
                    // Only the type names are compared, not the types themselves, so any type
                    // named Bitmap takes this branch and is cast. A null value, as a ResXNullRef
                    // entry gives, is not a bitmap.
                    if (item.Value?.GetType().Name == typeof(Bitmap).Name)
                    {
                        var base64 = Convert.ToBase64String(BitmapToByteArray((Bitmap)item.Value));
                        // Each line is one collection-initializer entry, for example
                        // {"MyApp.Form1.$this.BackgroundImage","iVBOR..."}, and the trailing comma
                        // is legal after the last entry. Base64 uses only letters, digits, + / and
                        // =, so the value needs no escaping inside the literal.
                        sb.AppendLine($"            {{\"{baseName}.{item.Key}\",\"{base64}\"}},");
                    }
                }
                resourceReader.Close();
            }
        }   

        private static byte[] BitmapToByteArray(Bitmap bitmap)
        {
            using (var ms = new MemoryStream())
            {
                // Saving in RawFormat keeps the format the image was decoded from, such as PNG, so
                // Bitmap(Stream) can decode the bytes again. Base64 grows them by a third: 3000
                // bytes become 4000 characters.
                bitmap.Save(ms, bitmap.RawFormat);
                return ms.ToArray();
            }
        }

        private static void GenerateCsFile(string saveFilePath, string projectName, string dicString)
        {
            // Placeholders are filled by plain string Replace, not interpolation, so the
            // template's braces are written as ordinary characters.
            string c_ResxMap = 
                "using System;\r\n" +
                "using System.Collections.Generic;\r\n" +
                "\r\n" +
                "namespace {ReplaceNamespace}\r\n" +
                "{\r\n" +
                "    internal class ResxMap\r\n" +
                "    {\r\n" +
                "        internal static readonly Dictionary<string, string> maps = new Dictionary<string, string>\r\n" +
                "        {\r\n" +
                "{ReplaceMapDictionary}\r\n" +
                "        };\r\n" +
                "\r\n" +
                "        internal static bool IsBitmap(string resourceName)\r\n" +
                "        {\r\n" +
                "            return maps.ContainsKey(resourceName);\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        internal static byte[] GetBitmapBuffer(string resourceName)\r\n" +
                "        {\r\n" +
                "            return Convert.FromBase64String(maps[resourceName]);\r\n" +
                "        }\r\n" +
                "    }\r\n" +
                "}";
            c_ResxMap = c_ResxMap.Replace("{ReplaceNamespace}", projectName);
            // The namespace is replaced before the entries are inserted, so entry text is never
            // scanned for the placeholder.
            c_ResxMap = c_ResxMap.Replace("{ReplaceMapDictionary}", dicString);

            // Encoding.UTF8 writes a byte-order mark, and the file is overwritten on every run.
            File.WriteAllText(Path.Combine(saveFilePath, projectName + ".ResxMap.cs"), c_ResxMap, Encoding.UTF8);

            // This type is declared in System.ComponentModel inside the built project. Types from
            // the compiling assembly take precedence over same-named referenced types, so designer
            // code picks it up without edits. The stream is not disposed, because GDI+ reads from
            // it for as long as the bitmap lives.
            string c_ComponentResourceManager =
                "using System.Globalization;\r\n" +
                "using {ReplaceNamespace};\r\n" +
                "\r\n" +
                "namespace System.ComponentModel\r\n" +
                "{\r\n" +
                "    public class ComponentResourceManager : TorlerelSystem.ComponentModel.ComponentResourceManager\r\n" +
                "    {\r\n" +
                "        public ComponentResourceManager() { }\r\n" +
                "\r\n" +
                "        public ComponentResourceManager(Type form) : base(form) { }\r\n" +
                "\r\n" +
                "        public override object? GetObject(string name)\r\n" +
                "        {\r\n" +
                "            return GetObject(name, null);\r\n" +
                "        }\r\n" +
                "\r\n" +
                "        public override object? GetObject(string name, CultureInfo? culture)\r\n" +
                "        {\r\n" +
                "            if ({ReplaceNamespace}.ResxMap.IsBitmap($\"{this.BaseName}.{name}\"))\r\n" +
                "            {\r\n" +
                "                var buffer = {ReplaceNamespace}.ResxMap.GetBitmapBuffer($\"{this.BaseName}.{name}\");\r\n" +
                "                MemoryStream ms = new(buffer);\r\n" +
                "                return new System.Drawing.Bitmap(ms);\r\n" +
                "            }\r\n" +
                "            else\r\n" +
                "                return base.GetObject(name, culture);\r\n" +
                "            \r\n" +
                "        }\r\n" +
                "\r\n" +
                "        \r\n" +
                "    }\r\n" +
                "\r\n" +
                "}\r\n";
            // Only the namespace placeholder is replaced; {this.BaseName} and {name} stay as they
            // are and are resolved by the interpolated strings in the generated code when
            // GetObject runs.
            c_ComponentResourceManager = c_ComponentResourceManager.Replace("{ReplaceNamespace}", projectName);

            // Declaring ResourceManager in System.Resources lets resource-designer code that names
            // ResourceManager bind to this subclass, and EditorBrowsable Never hides it from
            // IntelliSense. The same BaseName plus name key decides between the embedded bitmap
            // and the base lookup.
            string c_ResourceManager =
                "using System.Reflection;\r\n" +
                "using System.ComponentModel;\r\n" +
                "using System.Globalization;\r\n" +
                "\r\n" +
                "namespace System.Resources\r\n" +
                "{\r\n" +
                "    [EditorBrowsable(EditorBrowsableState.Never)]\r\n" +
                "    public class ResourceManager : TorlerelSystem.Resources.ResourceManager\r\n" +
                "    {\r\n" +
                "        public ResourceManager(System.Type resourceSource) : base(resourceSource) { }\r\n" +
                "        public ResourceManager(string baseName, Assembly assembly) : base(baseName, assembly) { }\r\n" +
                "        public ResourceManager(string baseName, Assembly assembly, System.Type resourceSource) : base(baseName, assembly, resourceSource) { }\r\n" +
                "\r\n" +
                "        public override object? GetObject(string name, CultureInfo? culture)\r\n" +
                "        {\r\n" +
                "            if ({ReplaceNamespace}.ResxMap.IsBitmap($\"{this.BaseName}.{name}\"))\r\n" +
                "            {\r\n" +
                "                var buffer = {ReplaceNamespace}.ResxMap.GetBitmapBuffer($\"{this.BaseName}.{name}\");\r\n" +
                "                MemoryStream ms = new(buffer);\r\n" +
                "                return new System.Drawing.Bitmap(ms);\r\n" +
                "            }\r\n" +
                "            else\r\n" +
                "                return base.GetObject(name, culture);\r\n" +
                "            \r\n" +
                "        }\r\n" +
                "    }\r\n" +
                "}";
            c_ResourceManager = c_ResourceManager.Replace("{ReplaceNamespace}", projectName);

            // Unlike the other templates, this class adds no GetObject override and only forwards
            // its three constructors to the base class.
            string c_MyResourceManager =
                "using System.Reflection;\r\n" +
                "using System.ComponentModel;\r\n" +
                "\r\n" +
                "namespace MySystem.Resources\r\n" +
                "{\r\n" +
                "    [EditorBrowsable(EditorBrowsableState.Never)]\r\n" +
                "    public class ResourceManager : TorlerelSystem.Resources.ResourceManager\r\n" +
                "    {\r\n" +
                "        public ResourceManager(System.Type resourceSource) : base(resourceSource) { }\r\n" +
                "        public ResourceManager(string baseName, Assembly assembly) : base(baseName, assembly) { }\r\n" +
                "        public ResourceManager(string baseName, Assembly assembly, System.Type resourceSource) : base(baseName, assembly, resourceSource) { }\r\n" +
                "    }\r\n" +
                "}";

            // The three generated sources have fixed names and sit beside the ResxMap file, so
            // each build replaces the previous output.
            File.WriteAllText(Path.Combine(saveFilePath, "ComponentResourceManager.cs"), c_ComponentResourceManager, Encoding.UTF8);
            File.WriteAllText(Path.Combine(saveFilePath, "ResourceManager.cs"), c_ResourceManager, Encoding.UTF8);
            File.WriteAllText(Path.Combine(saveFilePath, "MyResourceManager.cs"), c_MyResourceManager, Encoding.UTF8);
        }

        private static void ReplacePropertiesResourcesDesignerCS(string projectDirectory)
        {
        }
    }
}
