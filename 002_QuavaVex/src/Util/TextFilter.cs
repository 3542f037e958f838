using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using QuavaVex.Enums;
using QuavaVex.ExtensionMethods;
using QuavaVex.Models;

namespace QuavaVex.Util
{
    /// <summary>
    /// HTML and text handling for mail display and compose: encoding, HTML to text, display and
    /// send preparation, embedded images, clipboard HTML and recipient clean-up.
    /// </summary>
    public class TextFilter
    {
        public static TextFilter Instance { get; } = new TextFilter();

        /// <summary>Id of the div that ToDisplayHtml wraps a displayed message in.</summary>
        public const string MsgWrapperDivId = "LANRAVEXMsgWrapper";

        private static readonly HashSet<string> _textSkipped = new HashSet<string> { "script", "style", "head", "title" };
        private static readonly HashSet<string> _textBlocks = new HashSet<string>
        {
            "p", "div", "li", "tr", "table", "ul", "ol", "blockquote", "pre", "hr", "h1", "h2", "h3", "h4", "h5", "h6"
        };
        private static readonly string[] _urlAttributes = { "href", "src", "dynsrc", "lowsrc", "background", "action" };
        private static readonly Regex _findLinks = new Regex(@"\b(?:https?://|www\.)[^\s<>""]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _numericEntity = new Regex(@"&#(?:[xX]([0-9a-fA-F]{1,6})|([0-9]{1,7}));?", RegexOptions.Compiled);
        private static readonly Regex _dataUri = new Regex(@"^\s*data:([^;,]+)(?:;[^,;]*)*;base64,(.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

        private static HtmlDocument Load(string html)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(html ?? string.Empty);
            return doc;
        }

        /// <summary>Same escaping as JavaScript's encodeURIComponent.</summary>
        public string EncodeUriComponent(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            var sb = new StringBuilder(value.Length * 3 / 2);
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                char c = (char)b;
                if (b < 0x80 && (char.IsLetterOrDigit(c) || "-_.!~*'()".IndexOf(c) >= 0))
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append('%').Append(b.ToString("X2"));
                }
            }
            return sb.ToString();
        }

        public string Entitize(string text)
        {
            return string.IsNullOrEmpty(text) ? string.Empty : HtmlEntity.Entitize(text, true, true);
        }

        public string CorrectFileName(string fileName)
        {
            return fileName.ReplaceInvalidFileNameCharacters().Trim();
        }

        #region HTML <-> text

        public string HtmlToText(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return string.Empty;
            }
            var sb = new StringBuilder();
            AppendText(Load(html).DocumentNode, sb, false);
            string text = Regex.Replace(sb.ToString(), @"[ \t]*\r\n[ \t]*", "\r\n");
            return Regex.Replace(text, @"(\r\n){3,}", "\r\n\r\n").Trim();
        }

        private static void AppendText(HtmlNode node, StringBuilder sb, bool inPre)
        {
            if (node.NodeType == HtmlNodeType.Comment || _textSkipped.Contains(node.Name))
            {
                return;
            }
            if (node.NodeType == HtmlNodeType.Text)
            {
                string text = HtmlEntity.DeEntitize(((HtmlTextNode)node).Text);
                sb.Append(inPre ? text.Replace("\r\n", "\n").Replace("\n", "\r\n") : text.CondenseWhiteSpace());
                return;
            }
            if (node.Name == "br")
            {
                sb.Append("\r\n");
                return;
            }
            bool block = _textBlocks.Contains(node.Name);
            if (block)
            {
                AppendLineBreak(sb);
            }
            foreach (HtmlNode child in node.ChildNodes)
            {
                AppendText(child, sb, inPre || node.Name == "pre");
            }
            if (block)
            {
                AppendLineBreak(sb);
            }
        }

        private static void AppendLineBreak(StringBuilder sb)
        {
            if (sb.Length > 0 && sb[sb.Length - 1] != '\n')
            {
                sb.Append("\r\n");
            }
        }

        /// <summary>Encodes the text and keeps its line breaks, tabs and runs of spaces.</summary>
        public string PlainTextToHtml(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            return WebUtility.HtmlEncode(text)
                .Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "<br>")
                .Replace("\t", "&nbsp;&nbsp;&nbsp;&nbsp;")
                .Replace("  ", "&nbsp; ");
        }

        #endregion

        #region Display

        /// <summary>
        /// Turns a message body into the HTML shown in the reader, wrapped in the message wrapper div.
        /// Plain text is encoded (web addresses become links when makeLinks is set); HTML keeps its
        /// body and styles after BeforeDisplayFiltering.
        /// </summary>
        public string ToDisplayHtml(string text, bool isPlain = true, bool monospace = false, bool makeLinks = true)
        {
            string body;
            if (isPlain)
            {
                body = PlainTextToHtml(text);
                if (makeLinks)
                {
                    body = _findLinks.Replace(body, m =>
                        string.Format("<a href=\"{0}{1}\">{1}</a>", m.Value.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "http://" : "", m.Value));
                }
                if (monospace)
                {
                    body = "<div style=\"font-family:monospace\">" + body + "</div>";
                }
            }
            else
            {
                body = BodyWithStyles(BeforeDisplayFiltering(text ?? string.Empty));
            }
            return "<div id=\"" + MsgWrapperDivId + "\">" + body + "</div>";
        }

        private static string BodyWithStyles(string html)
        {
            var doc = Load(html);
            HtmlNode body = doc.DocumentNode.Descendants("body").FirstOrDefault();
            if (body == null)
            {
                return html;
            }
            var styles = doc.DocumentNode.Descendants("style").Where(s => !s.Ancestors("body").Any());
            return string.Concat(styles.Select(s => s.OuterHtml)) + body.InnerHtml;
        }

        /// <summary>Removes the elements that would take over the display page: base and meta refresh.</summary>
        public string BeforeDisplayFiltering(string html)
        {
            if (string.IsNullOrEmpty(html) || html.IndexOf('<') < 0)
            {
                return html ?? string.Empty;
            }
            var doc = Load(html);
            var remove = doc.DocumentNode.Descendants()
                .Where(n => n.Name == "base" ||
                            (n.Name == "meta" && string.Equals(n.GetAttributeValue("http-equiv", ""), "refresh", StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (remove.Count == 0)
            {
                return html;
            }
            remove.ForEach(n => n.Remove());
            return doc.DocumentNode.OuterHtml;
        }

        /// <summary>Neutralises active content: script elements, on* handlers and script URLs.</summary>
        public void PrepareForDisplay(ref string html)
        {
            if (string.IsNullOrEmpty(html) || html.IndexOf('<') < 0)
            {
                return;
            }
            var doc = Load(html);
            bool changed = false;
            foreach (HtmlNode node in doc.DocumentNode.Descendants().Where(n => n.NodeType == HtmlNodeType.Element).ToList())
            {
                if (node.Name == "script")
                {
                    node.Remove();
                    changed = true;
                    continue;
                }
                foreach (HtmlAttribute attribute in node.Attributes.ToList())
                {
                    if (attribute.Name.StartsWith("on", StringComparison.OrdinalIgnoreCase) ||
                        (_urlAttributes.Contains(attribute.Name) && IsScriptUrl(attribute.Value)))
                    {
                        attribute.Remove();
                        changed = true;
                    }
                }
            }
            if (changed)
            {
                html = doc.DocumentNode.OuterHtml;
            }
        }

        private static bool IsScriptUrl(string value)
        {
            string decoded = _numericEntity.Replace(value ?? "", m => m.Groups[1].Success
                ? ((char)(Convert.ToInt32(m.Groups[1].Value, 16) & 0xFFFF)).ToString()
                : ((char)(int.Parse(m.Groups[2].Value) & 0xFFFF)).ToString());
            string url = new string(WebUtility.HtmlDecode(decoded).Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());
            return url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) || url.StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase);
        }

        public string RemoveLANRAVEXMsgWrapperDiv(string html)
        {
            if (string.IsNullOrEmpty(html) || html.IndexOf(MsgWrapperDivId, StringComparison.Ordinal) < 0)
            {
                return html;
            }
            var doc = Load(html);
            HtmlNode wrapper = doc.GetElementbyId(MsgWrapperDivId);
            if (wrapper == null)
            {
                return html;
            }
            foreach (HtmlNode child in wrapper.ChildNodes.ToList())
            {
                wrapper.ParentNode.InsertBefore(child, wrapper);
            }
            wrapper.Remove();
            return doc.DocumentNode.OuterHtml;
        }

        #endregion

        #region Compose and send

        /// <summary>
        /// asDocument: a complete html document for sending; otherwise the body content for the editor.
        /// </summary>
        public string ToEmailHtml(string html, bool asDocument)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html ?? string.Empty;
            }
            var doc = Load(html);
            HtmlNode body = doc.DocumentNode.Descendants("body").FirstOrDefault();
            if (!asDocument)
            {
                return body != null ? body.InnerHtml : html;
            }
            if (doc.DocumentNode.Descendants("html").Any())
            {
                return html;
            }
            return "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"></head><body>" + html + "</body></html>";
        }

        /// <summary>A template's body becomes a div that keeps the body's style, so the editor can hold it.</summary>
        public string ConvertTemplate(string template)
        {
            if (string.IsNullOrWhiteSpace(template))
            {
                return template;
            }
            HtmlNode body = Load(template).DocumentNode.Descendants("body").FirstOrDefault();
            if (body == null)
            {
                return template.Trim();
            }
            string style = body.GetAttributeValue("style", string.Empty);
            return (style.Length > 0 ? "<div style=\"" + style + "\">" : "<div>") + body.InnerHtml.Trim() + "</div>";
        }

        /// <summary>
        /// Moves data: URI images into inline attachments and points the img at their content id
        /// (cid://DWEB.n for JWS, cid:AOLP.n otherwise).
        /// </summary>
        public string ExtractEmbededImages(string html, IList<IAttachmentInfo> attachments, bool isJws)
        {
            if (string.IsNullOrEmpty(html) || attachments == null)
            {
                return html;
            }
            return TraverseHtmlNodes(html, img =>
            {
                Match data = _dataUri.Match(img.GetAttributeValue("src", string.Empty));
                if (data.Success)
                {
                    LocalAttachment local = LocalAttachment.CreateFromBase64String(data.Groups[2].Value.Trim(), data.Groups[1].Value, isJws);
                    attachments.Add(local);
                    img.SetAttributeValue("src", local.ImageEmbedUrl);
                    img.SetAttributeValue("id", local.ContentId);
                }
            }, "img");
        }

        #endregion

        #region Embedded mail images

        /// <summary>
        /// Images of the message that are served by the mail host or already saved (waol-db), by url,
        /// with the img id (or the url) as the item id; urls in alreadyDownloaded are left out.
        /// </summary>
        public Dictionary<string, string> FindEmbeddedMailImages(string body, ICollection<string> alreadyDownloaded)
        {
            var found = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(body))
            {
                return found;
            }
            string mailHost = WebRequestor.Instance.MailHost;
            TraverseHtmlNodes(body, img =>
            {
                string src = HtmlEntity.DeEntitize(img.GetAttributeValue("src", string.Empty));
                if (Uri.TryCreate(src, UriKind.Absolute, out Uri uri) &&
                    !found.ContainsKey(src) && true != alreadyDownloaded?.Contains(src) &&
                    (uri.Scheme == "waol-db" || (!string.IsNullOrEmpty(mailHost) && string.Equals(uri.Host, mailHost, StringComparison.OrdinalIgnoreCase))))
                {
                    found[src] = img.GetAttributeValue("id", src);
                }
            }, "img");
            return found;
        }

        public string ReplaceEmbeddedMailImage(string body, string oldUrl, string newUrl)
        {
            if (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(oldUrl))
            {
                return body;
            }
            return TraverseHtmlNodes(body, img =>
            {
                if (HtmlEntity.DeEntitize(img.GetAttributeValue("src", string.Empty)) == oldUrl)
                {
                    img.SetAttributeValue("src", newUrl);
                }
            }, "img");
        }

        #endregion

        #region Traversal

        /// <summary>Calls action for every element with one of the tag names and returns the resulting html.</summary>
        public string TraverseHtmlNodes(string html, Action<HtmlNode> action, params string[] tagNames)
        {
            return TraverseHtmlNodesWithReplace(html, node =>
            {
                action(node);
                return null;
            }, tagNames);
        }

        /// <summary>As TraverseHtmlNodes; a node that replace returns takes the visited node's place.</summary>
        public string TraverseHtmlNodesWithReplace(string html, Func<HtmlNode, HtmlNode> replace, params string[] tagNames)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }
            var doc = Load(html);
            var names = new HashSet<string>(tagNames.Select(t => t.ToLowerInvariant()));
            foreach (HtmlNode node in doc.DocumentNode.Descendants().Where(n => names.Contains(n.Name)).ToList())
            {
                HtmlNode replacement = replace(node);
                if (replacement != null && node.ParentNode != null)
                {
                    node.ParentNode.ReplaceChild(replacement, node);
                }
            }
            return doc.DocumentNode.OuterHtml;
        }

        #endregion

        /// <summary>The standard CF_HTML clipboard format around an HTML fragment (offsets in UTF-8 bytes).</summary>
        public string WrapInClipboardHtmlFragment(string fragment)
        {
            const string header = "Version:0.9\r\nStartHTML:{0:0000000000}\r\nEndHTML:{1:0000000000}\r\nStartFragment:{2:0000000000}\r\nEndFragment:{3:0000000000}\r\n";
            const string prefix = "<html><body>\r\n<!--StartFragment-->";
            const string suffix = "<!--EndFragment-->\r\n</body></html>";
            fragment = fragment ?? string.Empty;
            int startHtml = string.Format(header, 0, 0, 0, 0).Length;
            int startFragment = startHtml + Encoding.UTF8.GetByteCount(prefix);
            int endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
            int endHtml = endFragment + Encoding.UTF8.GetByteCount(suffix);
            return string.Format(header, startHtml, endHtml, startFragment, endFragment) + prefix + fragment + suffix;
        }

        /// <summary>
        /// Cleans a typed recipient: inner whitespace, trailing periods and parentheses in the user
        /// name or domain are removed, and each kind of change is reported in corrections.
        /// </summary>
        public string RemoveEmailGunk(string value, out EmailAddressAutoCorrectAction corrections)
        {
            corrections = EmailAddressAutoCorrectAction.None;
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            string trimmed = value.Trim();
            string cleaned = trimmed.RemoveWhitespace();
            if (cleaned != trimmed)
            {
                corrections |= EmailAddressAutoCorrectAction.Whitespace;
            }
            string noPeriods = cleaned.TrimEnd('.');
            if (noPeriods != cleaned)
            {
                corrections |= EmailAddressAutoCorrectAction.TrailingPeriods;
            }
            int at = noPeriods.LastIndexOf('@');
            string user = at < 0 ? noPeriods : noPeriods.Substring(0, at);
            string cleanUser = user.Replace("(", string.Empty).Replace(")", string.Empty);
            if (cleanUser != user)
            {
                corrections |= EmailAddressAutoCorrectAction.ParenthesesInUserName;
            }
            if (at < 0)
            {
                return cleanUser;
            }
            string domain = noPeriods.Substring(at + 1);
            string cleanDomain = domain.Replace("(", string.Empty).Replace(")", string.Empty);
            if (cleanDomain != domain)
            {
                corrections |= EmailAddressAutoCorrectAction.ParenthesesInDomain;
            }
            return cleanUser + "@" + cleanDomain;
        }
    }
}
