/*
 * Plain data record for one tab: an id, title, URL, optional component type and company number.
 */
namespace ElbeDor.Models;

public class TabInfo
{
    /// <summary>
    /// Each new instance gets a fresh GUID string unless the caller assigns one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Title { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public Type? ComponentType { get; set; }
    public int CompanyId { get; set; }
}
