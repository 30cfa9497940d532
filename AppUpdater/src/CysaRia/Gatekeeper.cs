/*
 * Keeps two sets of domain names, allowed and blocked, and answers whether a URL's host is
 * allowed; UrlNormalizer separately reduces a URL to host plus path. Each set is a character trie
 * keyed by the reversed, lower-cased domain, so entries that share a suffix share nodes. A
 * terminal node marks a stored domain, and its AllowsSubdomains flag lets it also match hosts
 * ending in "." plus that domain. A URL is allowed only when its host is on the whitelist and not
 * on the blacklist, so with an empty whitelist nothing is allowed.
 */
using System;
using System.Collections.Generic;

namespace CysaRia
{
    public class DomainAcl
    {
        /// <summary>
        /// IsTerminal marks the end of a stored domain; AllowsSubdomains has meaning only on
        /// terminal nodes.
        /// </summary>
        private class TrieNode
        {
            public Dictionary<char, TrieNode> Children { get; } = new Dictionary<char, TrieNode>();
            public bool IsTerminal { get; set; } = false;
            public bool AllowsSubdomains { get; set; } = false;
        }

        private TrieNode _whitelistRoot = new TrieNode();
        private TrieNode _blacklistRoot = new TrieNode();

        public void AddToWhitelist(string domain, bool allowSubdomains) => Add(_whitelistRoot, domain, allowSubdomains);
        public void AddToBlacklist(string domain, bool allowSubdomains) => Add(_blacklistRoot, domain, allowSubdomains);

        public void AddManyToWhitelist(IEnumerable<string> domains, bool allowSubdomains)
        {
            foreach (var d in domains) AddToWhitelist(d, allowSubdomains);
        }

        public void AddManyToBlacklist(IEnumerable<string> domains, bool allowSubdomains)
        {
            foreach (var d in domains) AddToBlacklist(d, allowSubdomains);
        }

        public bool RemoveFromWhitelist(string domain) => Remove(_whitelistRoot, domain);
        public bool RemoveFromBlacklist(string domain) => Remove(_blacklistRoot, domain);

        /// <summary>
        /// Swaps in new empty roots rather than clearing the old tries.
        /// </summary>
        public void ClearAll()
        {
            _whitelistRoot = new TrieNode();
            _blacklistRoot = new TrieNode();
        }

        /// <summary>
        /// Both lists parse the URL the same way. A blank or unparseable URL fails the whitelist
        /// check and so is not allowed.
        /// </summary>
        public bool IsUrlAllowed(string url)
        {
            return CheckList(_whitelistRoot, url) && !CheckList(_blacklistRoot, url);
        }

        public bool IsDomainInWhitelist(string domain) => CheckList(_whitelistRoot, domain);
        public bool IsDomainInBlacklist(string domain) => CheckList(_blacklistRoot, domain);

        /// <summary>
        /// Blank input is ignored. Adding an existing domain again keeps its nodes and overwrites
        /// its subdomain flag with the new value.
        /// </summary>
        private void Add(TrieNode root, string domain, bool allowSubdomains)
        {
            if (string.IsNullOrWhiteSpace(domain)) return;
            // Reversing the domain makes "a.example.com" walk "moc.elpmaxe.a", so the shared
            // suffix is matched first. Hosts are compared in lower case, as Uri.Host gives them.
            var reversed = domain.ToLowerInvariant().ToCharArray();
            Array.Reverse(reversed);

            var current = root;
            foreach (var c in reversed)
            {
                if (!current.Children.TryGetValue(c, out var node))
                {
                    node = new TrieNode();
                    current.Children[c] = node;
                }
                current = node;
            }
            current.IsTerminal = true;
            current.AllowsSubdomains = allowSubdomains;
        }

        private bool Remove(TrieNode root, string domain)
        {
            if (string.IsNullOrWhiteSpace(domain)) return false;
            var reversed = domain.ToLowerInvariant().ToCharArray();
            Array.Reverse(reversed);
            return RemoveRecursive(root, reversed, 0);
        }

        /// <summary>
        /// Returns true when this node is no longer needed, meaning it isn't terminal and has no
        /// children, so the caller drops the edge to it. Pruning cascades upward until it reaches a
        /// node that ends another domain or still has other children. A domain that isn't stored
        /// leaves the trie unchanged.
        /// </summary>
        private bool RemoveRecursive(TrieNode currentNode, char[] reversedDomain, int depth)
        {
            if (depth == reversedDomain.Length)
            {
                if (!currentNode.IsTerminal) return false;
                currentNode.IsTerminal = false;
                // The node stays if longer domains pass through it: removing example.com while
                // a.example.com is stored only clears the mark.
                return currentNode.Children.Count == 0;
            }

            var c = reversedDomain[depth];
            if (!currentNode.Children.TryGetValue(c, out var child)) return false;

            bool shouldDelete = RemoveRecursive(child, reversedDomain, depth + 1);
            if (shouldDelete)
            {
                currentNode.Children.Remove(c);
                return !currentNode.IsTerminal && currentNode.Children.Count == 0;
            }

            return false;
        }

        private bool CheckList(TrieNode root, string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            string host;
            try
            {
                host = new Uri(url.Contains("://") ? url : "http://" + url).Host;
            }
            catch (UriFormatException)
            {
                return false;
            }

            var reversed = host.ToCharArray();
            Array.Reverse(reversed);
            var current = root;

            foreach (var c in reversed)
            {
                // The check runs before consuming the next character. A terminal node that allows
                // subdomains therefore matches any longer host continuing past it with a dot.
                if (current.IsTerminal && current.AllowsSubdomains && c == '.') return true;
                // With example.com stored with subdomains, host a.example.com reversed is
                // moc.elpmaxe.a. After moc.elpmaxe the node is terminal and the next character is
                // '.', so it matches. The host badexample.com continues with 'd' instead and fails
                // unless another entry has that edge.
                if (!current.Children.TryGetValue(c, out var node)) return false;
                current = node;
            }

            // Once the whole host is consumed, an exact match counts regardless of the subdomain
            // flag. Stopping partway along a longer entry gives false.
            return current.IsTerminal;
        }


    }

    /// <summary>
    /// Reduces a URL to its host plus path and query, or to the host alone when the path is the root.
    /// </summary>
    public static class UrlNormalizer
    {
        /// <summary>
        /// Null or blank input comes back unchanged, as does text that Uri can't parse.
        /// </summary>
        public static string NormalizeUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return url;
            try
            {
                var uri = new Uri(url.Contains("://") ? url : "http://" + url);
                var host = uri.Host + uri.PathAndQuery;
                if (uri.PathAndQuery == "/")
                {
                    return uri.Host;
                }
                return host;
            }
            catch (UriFormatException)
            {
                return url;
            }
        }
    }

}
