using System;
using System.Collections.Generic;
using HtmlAgilityPack;

namespace CysaRia
{
    /// <summary>The absolute URLs that a page links to or loads (href and src).</summary>
    public static class UrlExtractor
    {
        /// <param name="baseUrl">Relative links are resolved against it; without one they are skipped.</param>
        public static List<string> ExtractAbsoluteUrlsFromHtml(string html, string baseUrl)
        {
            var urls = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var document = new HtmlDocument();
            document.LoadHtml(html ?? "");
            Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri baseUri);
            var nodes = document.DocumentNode.SelectNodes("//*[@href or @src]");
            if (nodes == null) return urls;
            foreach (var node in nodes)
            {
                string value = node.GetAttributeValue("href", null) ?? node.GetAttributeValue("src", null);
                if (string.IsNullOrWhiteSpace(value)) continue;
                Uri uri = Uri.TryCreate(value.Trim(), UriKind.Absolute, out var absolute) ? absolute
                    : baseUri != null && Uri.TryCreate(baseUri, value.Trim(), out var resolved) ? resolved : null;
                if (uri != null && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && seen.Add(uri.AbsoluteUri))
                    urls.Add(uri.AbsoluteUri);
            }
            return urls;
        }
    }
}
