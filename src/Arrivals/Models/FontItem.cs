/*
 * Describes one font resource by its name, URL and MIME type.
 */
namespace Brarovo.Front.Api.Arrivals.Models
{
    public class FontItem
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string MimeType { get; set; }
    }
}
