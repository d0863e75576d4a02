/*
 * Reads two images and a string through a ComponentResourceManager for Form1, and an image through
 * a ResourceManager for Example.Properties.Resources, then prints each image's size and first
 * pixel and each manager's base type.
 */
using System.Drawing;

namespace Example
{
    /// <summary>
    /// Looks resources up as designer code and Properties/Resources.Designer.cs do, and prints
    /// what the resource managers return.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Looks for Example.Form1.resources, named after Form1's full type name, in Form1's
            // assembly.
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            Print("pictureBox1.Image", resources.GetObject("pictureBox1.Image"));
            Print("button1.Image", resources.GetObject("button1.Image"));
            Console.WriteLine("button1.Text: " + resources.GetString("button1.Text"));
            Console.WriteLine("ComponentResourceManager base: " + resources.GetType().BaseType);

            var properties = new System.Resources.ResourceManager("Example.Properties.Resources", typeof(Form1).Assembly);
            // A null culture makes the lookup use the current UI culture.
            Print("Logo", properties.GetObject("Logo", null));
            Console.WriteLine("ResourceManager base: " + properties.GetType().BaseType);
        }

        private static void Print(string name, object value)
        {
            var bitmap = (Bitmap)value;
            // GetPixel(0, 0) needs an image of at least one pixel.
            Console.WriteLine($"{name}: {bitmap.Width}x{bitmap.Height}, first pixel {bitmap.GetPixel(0, 0)}");
        }
    }
}
