using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using MediaCore.PlaylistParser.Asx.Elements;

namespace MediaCore.PlaylistParser.Asx
{
    /// <summary>
    /// Reads ASX playlists: XML whose element and attribute names may come in any case. As in the
    /// Windows Media playlist model, an element's attributes also hold the text of its TITLE,
    /// AUTHOR, COPYRIGHT and ABSTRACT children, the address of its MOREINFO and BASE children and
    /// the values of its PARAM children; SeparateParams takes the latter out again.
    /// </summary>
    public class WmxParser
    {
        private static readonly string[] textTags = { AsxTag.Title, AsxTag.Author, AsxTag.Copyright, AsxTag.Abstract };
        private static readonly string[] hrefTags = { AsxTag.MoreInfo, AsxTag.Base };
        private static readonly string[] formatAttributes =
        {
            AsxTag.Version, AsxTag.InPreview, AsxTag.BannerStyle, AsxTag.Count, AsxTag.ClientSkip, AsxTag.SkipIfRef
        };

        /// <summary>The ASX element of the playlist at the file path or URL; null when it is no ASX.</summary>
        public XElement ParseRoot(string url)
        {
            var root = XDocument.Load(url).Root;
            return Is(root, AsxTag.Asx) ? root : null;
        }

        public Dictionary<string, string> GetAttributes(XElement element)
        {
            var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var attribute in element.Attributes())
            {
                attributes[attribute.Name.LocalName] = attribute.Value;
            }

            foreach (var child in element.Elements())
            {
                var name = child.Name.LocalName.ToUpperInvariant();
                if (textTags.Contains(name))
                {
                    attributes[name] = child.Value.Trim();
                }
                else if (hrefTags.Contains(name))
                {
                    attributes[name] = GetAttribute(child, AsxTag.Href);
                }
                else if (name == AsxTag.Param)
                {
                    attributes[GetAttribute(child, AsxTag.Name)] = GetAttribute(child, AsxTag.Value);
                }
            }

            return attributes;
        }

        /// <summary>
        /// Moves the PARAM values, every attribute the ASX format does not define itself, out of
        /// the given attributes and returns them.
        /// </summary>
        public Dictionary<string, string> SeparateParams(Dictionary<string, string> attributes)
        {
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in attributes.Keys.ToList())
            {
                var upperName = name.ToUpperInvariant();
                if (formatAttributes.Contains(upperName) || textTags.Contains(upperName) || hrefTags.Contains(upperName))
                {
                    continue;
                }

                parameters[name] = attributes[name];
                attributes.Remove(name);
            }

            return parameters;
        }

        /// <summary>The ENTRY, ENTRYREF and REPEAT elements of a list, in order.</summary>
        public List<XElement> GetListItems(XElement list)
        {
            return list.Elements().Where(e => Is(e, AsxTag.Entry) || Is(e, AsxTag.EntryRef) || Is(e, AsxTag.Repeat)).ToList();
        }

        public List<AsxEntry> GetEntries(List<XElement> items)
        {
            return items.Where(item => Is(item, AsxTag.Entry)).Select(item =>
            {
                var attributes = GetAttributes(item);
                return new AsxEntry
                {
                    Attributes = attributes,
                    Params = SeparateParams(attributes),
                    Refs = item.Elements().Where(e => Is(e, AsxTag.Ref)).Select(e => GetAttribute(e, AsxTag.Href)).ToList()
                };
            }).ToList();
        }

        private static bool Is(XElement element, string tag)
        {
            return element != null && String.Equals(element.Name.LocalName, tag, StringComparison.OrdinalIgnoreCase);
        }

        private static string GetAttribute(XElement element, string name)
        {
            var attribute = element.Attributes().FirstOrDefault(a => String.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
            return attribute == null ? String.Empty : attribute.Value;
        }
    }
}
