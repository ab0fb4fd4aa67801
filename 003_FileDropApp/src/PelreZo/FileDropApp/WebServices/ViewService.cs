using System.Net;
using PelreZo.Shared.Models;

namespace PelreZo.FileDropApp.WebServices;

/// <summary>
/// Base of the services that render the HTML views shipped in the Views folder
/// </summary>
public abstract class ViewService
{
    /// <summary>
    /// Fills a view with the model's properties: {{Name}} HTML-encoded, {{{Name}}} as it is
    /// </summary>
    /// <param name="view">the view's name, its file without .html</param>
    /// <param name="model">the values</param>
    /// <returns>the HTML</returns>
    protected static string Render(string view, object model)
    {
        string html = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Views", view + ".html"));
        foreach (var property in model.GetType().GetProperties())
        {
            string value = property.GetValue(model)?.ToString() ?? string.Empty;
            html = html.Replace("{{{" + property.Name + "}}}", value)
                .Replace("{{" + property.Name + "}}", WebUtility.HtmlEncode(value));
        }
        return html;
    }

    /// <summary>
    /// Gets the link to the custom CSS, whose address changes each time the settings are saved
    /// </summary>
    protected static Task<string> GetCss(FileDropSettings settings)
        => Task.FromResult(string.IsNullOrWhiteSpace(settings.CustomCss)
            ? string.Empty
            : $"<link rel=\"stylesheet\" href=\"/custom/css/{settings.DateModified.Ticks}\">");
}
