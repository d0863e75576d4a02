/*
 * Each test writes .resources files into its own temporary obj directory, runs the task with an
 * error-counting build engine, and reads back what it writes under TorlerelResxMapGenerator. The
 * checks are these: every bitmap of every .resources file, culture subfolders included, is mapped
 * to a base64 PNG. The project name becomes a valid namespace. An unreadable file gives false and
 * exactly one error. An empty directory still gets all four files.
 */
using Microsoft.Build.Framework;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Resources.Extensions;
using System.Text.RegularExpressions;
using Torlerel.ResxMapGenerator;
using Xunit;

namespace Torlerel.ResxMapGenerator.Tests
{
    public class TorlerelResxMapGeneratorTaskTests : IDisposable
    {
        /// <summary>
        /// Assembly-qualified type of each image entry, so AddTypeConverterResource stores the
        /// bytes for Bitmap's TypeConverter to rebuild.
        /// </summary>
        private const string BitmapType = "System.Drawing.Bitmap, System.Drawing, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
        /// <summary>
        /// The four files the task writes under TorlerelResxMapGenerator; the first is named after
        /// the default project name, My App made into My_App.
        /// </summary>
        private static readonly string[] GeneratedFiles = { "My_App.ResxMap.cs", "ComponentResourceManager.cs", "ResourceManager.cs", "MyResourceManager.cs" };

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty directory,
        /// which Dispose deletes with all its contents.
        /// </summary>
        private readonly string objDir = Directory.CreateTempSubdirectory("resxmap").FullName;
        private readonly ErrorCountingBuildEngine engine = new ErrorCountingBuildEngine();

        public void Dispose()
        {
            Directory.Delete(objDir, true);
        }

        [Fact]
        public void Execute_MapsEveryBitmapOfEveryResourcesFile()
        {
            // Written as the SDK writes the .resources of a designer's .resx.
            WriteResources("App.Form1.resources", w =>
            {
                // Each image has its own size, so a map entry can be told apart by decoding its
                // PNG.
                w.AddTypeConverterResource("pictureBox1.Image", Png(3, 2), BitmapType);
                w.AddTypeConverterResource("button1.Image", Png(5, 4), BitmapType);
                w.AddResource("button1.Text", "Hello");
                // A ResXNullRef entry, as the designer writes for an empty image of a localized form.
                w.AddResource("button1.BackgroundImage", (object)null);
            });
            // Satellite in a culture subfolder; the expected key prefix App.Form1.fr matches its
            // file name, not the folder.
            WriteResources(Path.Combine("fr", "App.Form1.fr.resources"), w => w.AddTypeConverterResource("button1.Image", Png(7, 1), BitmapType));

            Assert.True(Execute());

            string map = ReadGenerated("My_App.ResxMap.cs");
            Assert.Contains("namespace My_App", map);
            // ToDictionary throws on a repeated key, so a bitmap mapped twice fails here.
            var sizes = Entries(map).ToDictionary(e => e.Key, e => SizeOfPng(e.Value));
            // The exact comparison also proves that the string entry and the null entry yield no
            // map entry.
            Assert.Equal(new Dictionary<string, Size>
            {
                { "App.Form1.pictureBox1.Image", new Size(3, 2) },
                { "App.Form1.button1.Image", new Size(5, 4) },
                { "App.Form1.fr.button1.Image", new Size(7, 1) },
            }, sizes);
            Assert.Contains("My_App.ResxMap", ReadGenerated("ComponentResourceManager.cs"));
            Assert.Contains("My_App.ResxMap", ReadGenerated("ResourceManager.cs"));
            Assert.Contains("class ResourceManager", ReadGenerated("MyResourceManager.cs"));
        }

        [Fact]
        public void Execute_MakesTheProjectNameAValidNamespace()
        {
            // Expected: a leading digit gets an underscore before it and the hyphen becomes an
            // underscore, giving _1My_App.
            Assert.True(Execute("1My-App"));

            Assert.Contains("namespace _1My_App", ReadGenerated("_1My_App.ResxMap.cs"));
            Assert.Contains("_1My_App.ResxMap", ReadGenerated("ResourceManager.cs"));
        }

        [Fact]
        public void Execute_FailsWithOneErrorOnAFileThatIsNotResources()
        {
            File.WriteAllText(Path.Combine(objDir, "Broken.resources"), "not a resources file");

            Assert.False(Execute());
            // Exactly one error is logged for the one broken file.
            Assert.Equal(1, engine.Errors);
        }

        [Fact]
        public void Execute_WritesAllFilesWithAnEmptyMapWhenThereAreNoResources()
        {
            Assert.True(Execute());

            foreach (string name in GeneratedFiles)
            {
                Assert.True(File.Exists(Path.Combine(objDir, "TorlerelResxMapGenerator", name)), name);
            }
            // The map file exists but holds no key and value pair.
            Assert.Empty(Entries(ReadGenerated("My_App.ResxMap.cs")));
        }

        private bool Execute(string projectName = "My App")
        {
            var task = new TorlerelResxMapGeneratorTask
            {
                BuildEngine = engine,
                ProjectDirectory = objDir,
                ProjectObjDirectory = objDir,
                ProjectName = projectName,
            };
            return task.Execute();
        }

        private void WriteResources(string name, Action<PreserializedResourceWriter> add)
        {
            string path = Path.Combine(objDir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var writer = new PreserializedResourceWriter(path))
            {
                add(writer);
            }
        }

        private string ReadGenerated(string name)
        {
            return File.ReadAllText(Path.Combine(objDir, "TorlerelResxMapGenerator", name));
        }

        private static IEnumerable<KeyValuePair<string, string>> Entries(string map)
        {
            // Matches pairs written as {"key","value"} with no spaces; base64 holds no quote, so
            // each value is captured whole.
            return Regex.Matches(map, "\\{\"([^\"]+)\",\"([^\"]+)\"\\}")
                .Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value));
        }

        private static byte[] Png(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        private static Size SizeOfPng(string base64)
        {
            using (var bitmap = new Bitmap(new MemoryStream(Convert.FromBase64String(base64))))
            {
                // The map must hold PNG data, not just any format GDI+ can read.
                Assert.Equal(ImageFormat.Png, bitmap.RawFormat);
                return bitmap.Size;
            }
        }

        /// <summary>
        /// The smallest build engine that the task needs: it counts the errors that it logs.
        /// </summary>
        private class ErrorCountingBuildEngine : IBuildEngine
        {
            public int Errors { get; private set; }
            public bool ContinueOnError => false;
            public int LineNumberOfTaskNode => 0;
            public int ColumnNumberOfTaskNode => 0;
            public string ProjectFileOfTaskNode => "";

            /// <summary>
            /// Only errors are counted; warnings, messages and custom events are dropped.
            /// </summary>
            public void LogErrorEvent(BuildErrorEventArgs e) => Errors++;
            public void LogWarningEvent(BuildWarningEventArgs e) { }
            public void LogMessageEvent(BuildMessageEventArgs e) { }
            public void LogCustomEvent(CustomBuildEventArgs e) { }
            /// <summary>
            /// Building other projects is not supported here; the call returns false.
            /// </summary>
            public bool BuildProjectFile(string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs) => false;
        }
    }
}
