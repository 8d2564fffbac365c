// Stand-in for Internet Explorer: the engine that the WebBrowser control hosts on Windows, and its
// MSHTML document (Microsoft.mshtml). Mono's WebBrowser has no engine, so IEBrowser loads pages over
// HTTP with cookies, parses them with HtmlAgilityPack and raises DocumentCompleted on the UI thread after
// the call that started the load has returned. A click posts a form, follows a link or, on a file box,
// opens the "Choose File to Upload" dialog; an attachment opens the "Save As" dialog. It renders nothing
// and runs no script. The mshtml types hold only the members that WebEcs calls.
namespace mshtml
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using HtmlAgilityPack;

    public class IEBrowser : WebBrowser
    {
        private HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
        private Dictionary<string, string> chosenFiles = new Dictionary<string, string>();

        public bool Busy;
        public HTMLDocument DomDocument;

        static IEBrowser()
        {
            HtmlNode.ElementsFlags.Remove("form");
            HtmlNode.ElementsFlags.Remove("option");
        }

        public new void Navigate(string url)
        {
            Load(new HttpRequestMessage(HttpMethod.Get, url));
        }

        private void Load(HttpRequestMessage request)
        {
            Busy = true;
            Timer timer = new Timer { Interval = 1 };
            timer.Tick += delegate
            {
                timer.Dispose();
                Receive(request);
            };
            timer.Start();
        }

        private void Receive(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;
            byte[] body = null;
            try
            {
                Task.Run(async () =>
                {
                    response = await client.SendAsync(request);
                    body = await response.Content.ReadAsByteArrayAsync();
                }).Wait();
            }
            catch (Exception)
            {
                // body stays null: the server could not be reached
            }
            var disposition = (body == null) ? null : response.Content.Headers.ContentDisposition;
            if (disposition != null && disposition.DispositionType == "attachment")
            {
                SaveFileDialog dialog = new SaveFileDialog { Title = "Save As", FileName = (disposition.FileName ?? disposition.FileNameStar).Trim('"') };
                if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    File.WriteAllBytes(dialog.FileName, body);
                }
                Busy = false;
                return;
            }
            // Bodies are always decoded as UTF-8 whatever charset the server declares, whereas
            // Internet Explorer honours the declared charset.
            string html = (body == null) ? "<html><body><h1>ERROR</h1><p>The requested URL could not be retrieved</p></body></html>" : System.Text.Encoding.UTF8.GetString(body);
            DomDocument = new HTMLDocument(this, html, request.RequestUri);
            chosenFiles.Clear();
            Busy = false;
            OnDocumentCompleted(new WebBrowserDocumentCompletedEventArgs(request.RequestUri));
        }

        internal void ClickNode(HtmlNode node)
        {
            string type = node.GetAttributeValue("type", "").ToLower();
            if (node.Name == "a")
            {
                Navigate(new Uri(DomDocument.url, node.GetAttributeValue("href", "")).ToString());
            }
            else if (type == "file")
            {
                OpenFileDialog dialog = new OpenFileDialog { Title = "Choose File to Upload" };
                if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    chosenFiles[node.GetAttributeValue("name", "")] = dialog.FileName;
                }
            }
            else if (type == "submit")
            {
                Submit(node);
            }
        }

        private void Submit(HtmlNode button)
        {
            HtmlNode form = button.Ancestors("form").First();
            var fields = new List<KeyValuePair<string, string>>();
            // Unlike a browser, this stub sends every named input and select, including unchecked
            // checkboxes and radio buttons, and never sends textarea fields.
            foreach (HtmlNode field in form.Descendants().Where(n => n.Name == "input" || n.Name == "select"))
            {
                string name = field.GetAttributeValue("name", null);
                string type = field.GetAttributeValue("type", "text").ToLower();
                if (name != null && type != "file" && (type != "submit" || field == button))
                {
                    fields.Add(new KeyValuePair<string, string>(name, Value(field)));
                }
            }
            HttpContent content = new FormUrlEncodedContent(fields);
            if (form.GetAttributeValue("enctype", "") == "multipart/form-data")
            {
                var multipart = new MultipartFormDataContent();
                foreach (var field in fields)
                {
                    multipart.Add(new StringContent(field.Value), field.Key);
                }
                foreach (var file in chosenFiles)
                {
                    multipart.Add(new ByteArrayContent(File.ReadAllBytes(file.Value)), file.Key, Path.GetFileName(file.Value));
                }
                content = multipart;
            }
            Load(new HttpRequestMessage(HttpMethod.Post, new Uri(DomDocument.url, form.GetAttributeValue("action", ""))) { Content = content });
        }

        private static string Value(HtmlNode field)
        {
            if (field.Name != "select" || field.Attributes["value"] != null)
            {
                return field.GetAttributeValue("value", "");
            }
            HtmlNode option = field.Descendants("option").FirstOrDefault(o => o.Attributes["selected"] != null) ?? field.Descendants("option").FirstOrDefault();
            return option == null ? "" : option.GetAttributeValue("value", option.InnerText.Trim());
        }
    }

    public class HTMLDocument
    {
        private IEBrowser browser;
        private HtmlAgilityPack.HtmlDocument document = new HtmlAgilityPack.HtmlDocument();
        internal Uri url;

        internal HTMLDocument(IEBrowser browserIn, string html, Uri urlIn)
        {
            browser = browserIn;
            url = urlIn;
            document.LoadHtml(html);
        }

        public IHTMLElement body
        {
            // Returns the document root rather than the body element, unlike MSHTML, whose body is
            // the body element alone; innerText and tag searches here therefore also cover the
            // head.
            get { return new HTMLElement(browser, document.DocumentNode); }
        }

        public IHTMLElementCollection getElementsByName(string v)
        {
            return new HTMLElementCollection(browser, document.DocumentNode.Descendants().Where(n => n.GetAttributeValue("name", null) == v));
        }

        public IHTMLElementCollection getElementsByTagName(string v)
        {
            return body.getElementsByTagName(v);
        }
    }

    public interface IHTMLElement
    {
        string innerText { get; }
        string getAttribute(string strAttributeName, int lFlags = 0);
        void setAttribute(string strAttributeName, string AttributeValue, int lFlags = 1);
        void click();
        IHTMLElementCollection getElementsByTagName(string v);
    }

    public interface IHTMLElementCollection : IEnumerable
    {
    }

    internal class HTMLElement : IHTMLElement
    {
        private IEBrowser browser;
        private HtmlNode node;

        internal HTMLElement(IEBrowser browserIn, HtmlNode nodeIn)
        {
            browser = browserIn;
            node = nodeIn;
        }

        public string innerText
        {
            get { return HtmlEntity.DeEntitize(node.InnerText); }
        }

        public string getAttribute(string strAttributeName, int lFlags = 0)
        {
            return node.GetAttributeValue(strAttributeName, null);
        }

        public void setAttribute(string strAttributeName, string AttributeValue, int lFlags = 1)
        {
            node.SetAttributeValue(strAttributeName, AttributeValue);
        }

        public void click()
        {
            browser.ClickNode(node);
        }

        public IHTMLElementCollection getElementsByTagName(string v)
        {
            return new HTMLElementCollection(browser, node.Descendants(v));
        }
    }

    internal class HTMLElementCollection : ArrayList, IHTMLElementCollection
    {
        internal HTMLElementCollection(IEBrowser browser, IEnumerable<HtmlNode> nodes)
        {
            AddRange(nodes.Select(n => new HTMLElement(browser, n)).ToList());
        }
    }
}
