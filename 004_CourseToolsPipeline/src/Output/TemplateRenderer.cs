/*
 * Loads text templates embedded in the assembly and replaces $name or ${name} placeholders with
 * values from a dictionary.
 */
namespace CourseTools.Pipeline.Output;

using System.Reflection;
using System.Text.RegularExpressions;

public static partial class TemplateRenderer
{
    static readonly Assembly ResourceAssembly = typeof(TemplateRenderer).Assembly;

    public static string LoadTemplate(string name)
    {
        // Templates are looked up as manifest resources under this fixed prefix, and a missing one
        // throws FileNotFoundException.
        var resourceName = $"CourseTools.Pipeline.Templates.{name}";
        using var stream = ResourceAssembly.GetManifestResourceStream(resourceName)
            ?? throw new FileNotFoundException($"Embedded template not found: {resourceName}");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static string Render(string templateName, Dictionary<string, string> vars) =>
        Substitute(LoadTemplate(templateName), vars);

    public static string Substitute(string template, Dictionary<string, string> vars) =>
        PlaceholderRegex().Replace(template, match =>
        {
            var key = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
            // Placeholders without a matching key stay in the output unchanged.
            return vars.TryGetValue(key, out var value) ? value : match.Value;
        });

    /// <summary>
    /// The braced form lets a name sit directly before other word characters.
    /// </summary>
    [GeneratedRegex(@"\$\{(\w+)\}|\$(\w+)", RegexOptions.Compiled)]
    private static partial Regex PlaceholderRegex();
}
