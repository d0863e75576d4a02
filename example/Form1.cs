namespace Example
{
    /// <summary>
    /// Stands for a designer form: Form1.resx beside it is compiled to Example.Form1.resources.
    /// </summary>
    public class Form1
    {
    }
}
