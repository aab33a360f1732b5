// Stand-in for Internet Explorer behind the Windows Forms WebBrowser control. Mono's WebBrowser
// has no engine on Debian; with MONO_BROWSER_ENGINE=webkit it loads this assembly (mono-webkit)
// and creates Mono.WebKit.WebBrowser. It fetches pages over HTTP with one cookie jar, parses them
// with HtmlAgilityPack, follows links, submits forms and shows the two popups that the agent
// answers ("Choose File to Upload" and "File Download"). It runs no script and draws no page.
// Members the agent does not use are the plainest that compile.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using HtmlAgilityPack;
using Microsoft.Win32;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser, INavigation
    {
        private CookieContainer ccCookies = new CookieContainer();
        private SynchronizationContext scUi;
        private List<string> lsHistory = new List<string>();
        private Document docCurrent;
        private int iLoad;
        private bool bShutdown;

        static WebBrowser()
        {
            // Let forms hold their fields as children, so a field finds its form.
            HtmlNode.ElementsFlags.Remove("form");
        }

        private class Response
        {
            public string sUrl, sType = "text/html", sFileName;
            public byte[] abData;
        }

        public bool Load(IntPtr handle, int width, int height)
        {
            scUi = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            return true;
        }

        /* Fetches on a worker thread; the page is put in place on the UI thread afterwards, and
         * only the newest request counts.
         */
        internal void Request(string sUrl, byte[] abBody, string sContentType, bool bHistory)
        {
            int iThis = Interlocked.Increment(ref iLoad);
            Thread tRequest = new Thread(delegate ()
            {
                Response rResponse = Fetch(sUrl, abBody, sContentType);
                scUi.Post(delegate
                {
                    if (!bShutdown && iThis == iLoad)
                        Show(rResponse, bHistory);
                }, null);
            });
            tRequest.IsBackground = true;
            tRequest.Start();
        }

        private Response Fetch(string sUrl, byte[] abBody, string sContentType)
        {
            Response rResponse = new Response { sUrl = sUrl };
            try
            {
                HttpWebRequest hwrRequest = (HttpWebRequest)WebRequest.Create(sUrl);
                hwrRequest.CookieContainer = ccCookies;
                if (abBody != null)
                {
                    hwrRequest.Method = "POST";
                    hwrRequest.ContentType = sContentType;
                    using (Stream sBody = hwrRequest.GetRequestStream())
                        sBody.Write(abBody, 0, abBody.Length);
                }

                HttpWebResponse hwrResponse;
                try
                {
                    hwrResponse = (HttpWebResponse)hwrRequest.GetResponse();
                }
                catch (WebException we) when (we.Response != null)
                {
                    hwrResponse = (HttpWebResponse)we.Response;
                }

                using (hwrResponse)
                {
                    rResponse.sUrl = hwrResponse.ResponseUri.ToString();
                    rResponse.sType = hwrResponse.ContentType ?? "";
                    string sDisposition = hwrResponse.Headers["Content-Disposition"] ?? "";
                    if (sDisposition.StartsWith("attachment"))
                        rResponse.sFileName = sDisposition.Substring(sDisposition.IndexOf("filename=") + 9).Trim('"');

                    MemoryStream msData = new MemoryStream();
                    hwrResponse.GetResponseStream().CopyTo(msData);
                    rResponse.abData = msData.ToArray();
                }
            }
            catch (System.Exception exc)
            {
                rResponse.abData = Encoding.UTF8.GetBytes("<html><head><title>Cannot display the webpage</title></head><body>" +
                    WebUtility.HtmlEncode(exc.Message) + "</body></html>");
            }
            return rResponse;
        }

        private void Show(Response rResponse, bool bHistory)
        {
            if (rResponse.sFileName != null)
            {
                SaveDownload(rResponse);
                return;
            }

            string sHtml = Encoding.UTF8.GetString(rResponse.abData);
            if (rResponse.sType.StartsWith("text/plain"))
                sHtml = "<html><head><title></title></head><body><pre>" + WebUtility.HtmlEncode(sHtml) + "</pre></body></html>";

            HtmlAgilityPack.HtmlDocument hdPage = new HtmlAgilityPack.HtmlDocument();
            hdPage.LoadHtml(sHtml);
            docCurrent = new Document(this, hdPage, rResponse.sUrl);
            if (bHistory)
                lsHistory.Add(rResponse.sUrl);

            // LoadStarted makes the control drop the document it holds.
            LoadStarted?.Invoke(this, new LoadStartedEventArgs(rResponse.sUrl, ""));
            LoadCommited?.Invoke(this, new LoadCommitedEventArgs(rResponse.sUrl));
            LoadFinished?.Invoke(this, new LoadFinishedEventArgs(rResponse.sUrl));
        }

        /* A download is saved, once the user says Save, into the browser's download folder
         * 
         */
        private void SaveDownload(Response rResponse)
        {
            Label lText = new Label { Text = "Do you want to save " + rResponse.sFileName + "?", AutoSize = true };
            if (ShowDialog("File Download", lText, "Save") != DialogResult.OK)
                return;

            string sDirectory = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\Main",
                "Default Download Directory", "");
            File.WriteAllBytes(Path.Combine(sDirectory, Path.GetFileName(rResponse.sFileName)), rResponse.abData);
        }

        internal static DialogResult ShowDialog(string sTitle, Control cContent, string sAccept)
        {
            using (Form fDialog = new Form())
            {
                FlowLayoutPanel flpPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
                Button bAccept = new Button { Text = sAccept, DialogResult = DialogResult.OK };
                Button bCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                flpPanel.Controls.AddRange(new Control[] { cContent, bAccept, bCancel });
                fDialog.Controls.Add(flpPanel);
                fDialog.Text = sTitle;
                fDialog.AcceptButton = bAccept;
                fDialog.CancelButton = bCancel;

                // Mono's ShowDialog disables the agent's form, and the WebBrowser control then
                // reloads its page, so the dialog keeps the UI thread in a loop of its own.
                EventHandler ehClose = delegate { fDialog.Hide(); };
                bAccept.Click += ehClose;
                bCancel.Click += ehClose;
                fDialog.Show();
                while (fDialog.Visible)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                return fDialog.DialogResult;
            }
        }

        public IDocument Document => docCurrent;
        public INavigation Navigation => this;
        public bool Initialized => true;
        public bool Offline { get; set; }
        public IWindow Window => null;

        public void Shutdown() { bShutdown = true; }
        public void Activate() { }
        public void Deactivate() { }
        public void ExecuteScript(string script) { }
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }
        /// <summary>
        /// Rendering given markup throws NotSupportedException here, whereas the engine this class
        /// stands in for loads that markup as the page.
        /// </summary>
        public void Render(byte[] data) { throw new NotSupportedException(); }
        public void Render(string html) { throw new NotSupportedException(); }
        public void Render(string html, string uri, string contentType) { throw new NotSupportedException(); }
        public void Resize(int width, int height) { }

#pragma warning disable 0067
        public event LoadCommitedEventHandler LoadCommited;
        public event LoadFinishedEventHandler LoadFinished;
        public event LoadStartedEventHandler LoadStarted;
        public event AlertEventHandler Alert;
        public event ContextMenuEventHandler ContextMenuShown;
        public event CreateNewWindowEventHandler CreateNewWindow;
        public event EventHandler Focus;
        public event NodeEventHandler KeyDown, KeyPress, KeyUp, MouseClick, MouseDoubleClick, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseUp;
        public event NavigationRequestedEventHandler NavigationRequested;
        public event ProgressChangedEventHandler ProgressChanged;
        public event SecurityChangedEventHandler SecurityChanged;
        public event StatusChangedEventHandler StatusChanged;
#pragma warning restore 0067

        /* INavigation: Back loads the previous address again
         * 
         */
        public void Go(string url) { Request(url, null, null, true); }
        public void Go(string url, LoadFlags flags) { Go(url); }
        /// <summary>
        /// Back removes the newest address from the history, so nothing is left to go forward to,
        /// and CanGoForward and Forward always report false. A browser keeps the page it left for
        /// Forward.
        /// </summary>
        public bool Back()
        {
            if (lsHistory.Count < 2)
                return false;
            lsHistory.RemoveAt(lsHistory.Count - 1);
            Request(lsHistory[lsHistory.Count - 1], null, null, false);
            return true;
        }
        public bool CanGoBack => lsHistory.Count > 1;
        public bool CanGoForward => false;
        public int HistoryCount => lsHistory.Count;
        public bool Forward() { return false; }
        public void Go(int index) { throw new NotSupportedException(); }
        public void Go(int index, bool relative) { throw new NotSupportedException(); }
        public void Home() { throw new NotSupportedException(); }
        public void Reload() { if (lsHistory.Count > 0) Request(lsHistory[lsHistory.Count - 1], null, null, false); }
        public void Reload(ReloadOption option) { Reload(); }
        public void Stop() { Interlocked.Increment(ref iLoad); }
    }

    /// <summary>
    /// The elements of a list, as the DOM hands them out.
    /// </summary>
    class ElementList : ArrayList, IElementCollection
    {
        public ElementList(IEnumerable<Element> ieElements) : base(ieElements.ToList()) { }
        IElement IElementCollection.this[int i] { get { return (IElement)this[i]; } set { this[i] = value; } }
        INode INodeList.this[int i] { get { return (INode)this[i]; } set { this[i] = value; } }
    }

    /// <summary>
    /// A node of the page; the document and its elements share these members.
    /// </summary>
    class Node : INode
    {
        internal HtmlNode hnNode;
        internal Document docOwner;

        internal Node(Document docOwnerIn, HtmlNode hnNodeIn)
        {
            docOwner = docOwnerIn;
            hnNode = hnNodeIn;
        }

        internal ElementList Elements(IEnumerable<HtmlNode> ieNodes)
        {
            return new ElementList(ieNodes.Where(hn => hn.NodeType == HtmlNodeType.Element).Select(hn => new Element(docOwner, hn)));
        }

        public override bool Equals(object obj) { return obj is Node && ((Node)obj).hnNode == hnNode; }
        public override int GetHashCode() { return hnNode.GetHashCode(); }

        public INode AppendChild(INode child) { throw new NotSupportedException(); }
        /// <summary>
        /// Attached handlers are never stored or called, and FireEvent does nothing, unlike a real
        /// DOM, where page events reach them.
        /// </summary>
        public void AttachEventHandler(string eventName, Delegate handler) { }
        public void AttachEventHandler(string eventName, EventHandler handler) { }
        public void DetachEventHandler(string eventName, Delegate handler) { }
        public void DetachEventHandler(string eventName, EventHandler handler) { }
        public void FireEvent(string eventName) { }
        public INode InsertBefore(INode newChild, INode refChild) { throw new NotSupportedException(); }
        public INode RemoveChild(INode child) { throw new NotSupportedException(); }
        public INode ReplaceChild(INode newChild, INode oldChild) { throw new NotSupportedException(); }
        public IntPtr AccessibleObject => IntPtr.Zero;
        /// <summary>
        /// Attributes, child nodes, neighbours and parent are always null here, whereas a real DOM
        /// node returns them, so code that walks the tree through these members finds nothing.
        /// </summary>
        public IAttributeCollection Attributes => null;
        public INodeList ChildNodes => null;
        public INode FirstChild => null;
        public INode LastChild => null;
        public string LocalName => hnNode.Name;
        public INode Next => null;
        public INode Parent => null;
        public INode Previous => null;
        /// <summary>
        /// Every node, the document included, reports the Element type, while a real DOM gives the
        /// document node its own type.
        /// </summary>
        public NodeType Type => NodeType.Element;
        public string Value { get; set; }

        /// <summary>
        /// HtmlElement.InvokeMember calls Owner.InvokeScript, so Owner notes the element that the
        /// script acts on.
        /// </summary>
        public IDocument Owner
        {
            get
            {
                docOwner.elNoted = this as Element;
                return docOwner;
            }
        }

        public IElementCollection GetElementsByTagName(string id) { return Elements(hnNode.Descendants(id.ToLowerInvariant())); }

#pragma warning disable 0067
        public event NodeEventHandler Click, DoubleClick, KeyDown, KeyPress, KeyUp, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseOver, MouseUp, OnBlur, OnFocus;
#pragma warning restore 0067
    }

    class Element : Node, IElement
    {
        internal Element(Document docOwnerIn, HtmlNode hnNodeIn) : base(docOwnerIn, hnNodeIn) { }

        internal string InputType => hnNode.GetAttributeValue("type", "").ToLowerInvariant();

        public string GetAttribute(string name) { return HtmlEntity.DeEntitize(hnNode.GetAttributeValue(name, "")); }
        public bool HasAttribute(string name) { return hnNode.Attributes[name] != null; }

        /* Like Internet Explorer, a value set on a file box is ignored; selecting an option
         * unselects the others of its list
         */
        public void SetAttribute(string name, string value)
        {
            if (name == "value" && InputType == "file")
                return;
            if (name == "selected" && hnNode.ParentNode != null)
            {
                foreach (HtmlNode hnOption in hnNode.ParentNode.Descendants("option"))
                    hnOption.Attributes.Remove("selected");
            }
            hnNode.SetAttributeValue(name, value);
        }

        /// <summary>
        /// Reading works, but setting the text or markup throws, whereas a real DOM element
        /// replaces its content.
        /// </summary>
        public string InnerText { get { return HtmlEntity.DeEntitize(hnNode.InnerText); } set { throw new NotSupportedException(); } }
        public string InnerHTML { get { return hnNode.InnerHtml; } set { throw new NotSupportedException(); } }
        public string OuterHTML { get { return hnNode.OuterHtml; } set { throw new NotSupportedException(); } }
        public string OuterText { get { return InnerText; } set { throw new NotSupportedException(); } }
        public string TagName => hnNode.Name.ToUpperInvariant();
        public IElementCollection Children => Elements(hnNode.ChildNodes);
        public IElementCollection All => Elements(hnNode.Descendants());

        public IElement AppendChild(IElement child) { throw new NotSupportedException(); }
        public void Blur() { }
        public void Focus() { }
        public void ScrollIntoView(bool alignWithTop) { }
        public int ClientHeight => 0;
        public int ClientWidth => 0;
        public Stream ContentStream => null;
        public bool Disabled { get; set; }
        public int OffsetHeight => 0;
        public int OffsetLeft => 0;
        public IElement OffsetParent => null;
        public int OffsetTop => 0;
        public int OffsetWidth => 0;
        public int ScrollHeight => 0;
        public int ScrollLeft { get; set; }
        public int ScrollTop { get; set; }
        public int ScrollWidth => 0;
        public string Style { get; set; }
        public int TabIndex { get; set; }
    }

    class Document : Node, IDocument
    {
        private WebBrowser wbBrowser;
        private string sUrl;
        private Dictionary<HtmlNode, string> dcFiles = new Dictionary<HtmlNode, string>();
        internal Element elNoted;

        internal Document(WebBrowser wbBrowserIn, HtmlAgilityPack.HtmlDocument hdPage, string sUrlIn) : base(null, hdPage.DocumentNode)
        {
            docOwner = this;
            wbBrowser = wbBrowserIn;
            sUrl = sUrlIn;
        }

        private Element First(string sTag)
        {
            HtmlNode hnFound = hnNode.Descendants(sTag).FirstOrDefault();
            return (hnFound == null) ? null : new Element(this, hnFound);
        }

        /* Finds the element with the id, else the first with that name, as Internet Explorer does
         * 
         */
        public IElement GetElementById(string id)
        {
            IEnumerable<HtmlNode> ieElements = hnNode.Descendants().Where(hn => hn.NodeType == HtmlNodeType.Element);
            HtmlNode hnFound = ieElements.FirstOrDefault(hn => hn.Id == id) ??
                ieElements.FirstOrDefault(hn => hn.GetAttributeValue("name", null) == id);
            return (hnFound == null) ? null : new Element(this, hnFound);
        }

        public IElementCollection Links => Elements(hnNode.Descendants("a").Where(hn => hn.Attributes["href"] != null));
        public IElementCollection Forms => Elements(hnNode.Descendants("form"));
        public IElement Body => First("body") ?? new Element(this, hnNode);
        public IElement DocumentElement => First("html") ?? new Element(this, hnNode);
        /// <summary>
        /// Setting the title is ignored, unlike a browser document, where it changes the title.
        /// </summary>
        public string Title { get { Element elTitle = First("title"); return (elTitle == null) ? "" : elTitle.InnerText.Trim(); } set { } }
        public string Url => sUrl;

        /* HtmlElement.InvokeMember("click") and ("submit") arrive here
         * 
         */
        public string InvokeScript(string script)
        {
            Element elTarget = elNoted;
            if (elTarget == null)
                return null;
            // Only the element noted by Owner is acted on, and only for a script containing
            // submit() or click(). Any other script does nothing and the result is always null,
            // unlike a real engine, which runs the script and returns its value.
            if (script.Contains("submit()"))
                Submit(elTarget.hnNode, null);
            else if (script.Contains("click()"))
                ClickElement(elTarget);
            return null;
        }

        private void ClickElement(Element elTarget)
        {
            HtmlNode hnTarget = elTarget.hnNode;
            string sType = elTarget.InputType;

            if (hnTarget.Name == "a" && elTarget.HasAttribute("href"))
            {
                wbBrowser.Request(Resolve(elTarget.GetAttribute("href")), null, null, true);
            }
            else if (hnTarget.Name == "input" && (sType == "checkbox" || sType == "radio"))
            {
                if (elTarget.HasAttribute("checked"))
                    hnTarget.Attributes.Remove("checked");
                else
                    hnTarget.SetAttributeValue("checked", "checked");
            }
            else if (hnTarget.Name == "input" && sType == "file")
            {
                TextBox tbFile = new TextBox { Width = 400 };
                if (WebBrowser.ShowDialog("Choose File to Upload", tbFile, "Open") == DialogResult.OK)
                    dcFiles[hnTarget] = tbFile.Text;
            }
            else if ((hnTarget.Name == "input" && (sType == "submit" || sType == "image")) ||
                     (hnTarget.Name == "button" && sType != "button"))
            {
                Submit(hnTarget.Ancestors("form").FirstOrDefault(), hnTarget);
            }
            else if (hnTarget.Name == "option")
            {
                elTarget.SetAttribute("selected", "selected");
            }
        }

        private string Resolve(string sHref)
        {
            return new Uri(new Uri(sUrl), sHref).ToString();
        }

        /* Sends the form's fields and the pressed button, url-encoded or as multipart/form-data
         * 
         */
        private void Submit(HtmlNode hnForm, HtmlNode hnPressed)
        {
            if (hnForm == null)
                return;

            Element elForm = new Element(this, hnForm);
            bool bMultipart = elForm.GetAttribute("enctype").ToLowerInvariant() == "multipart/form-data";
            string sBoundary = "----MonoWebKit" + DateTime.Now.Ticks.ToString("x");
            MemoryStream msBody = new MemoryStream();
            List<string> lsFields = new List<string>();

            foreach (HtmlNode hnField in hnForm.Descendants().Where(hn => hn.Attributes["name"] != null))
            {
                Element elField = new Element(this, hnField);
                string sName = elField.GetAttribute("name");
                string sType = elField.InputType;
                string sValue = null;

                if (hnField.Name == "textarea")
                    sValue = elField.InnerText;
                else if (hnField.Name == "select")
                {
                    HtmlNode hnOption = hnField.Descendants("option").FirstOrDefault(hn => hn.Attributes["selected"] != null) ??
                        hnField.Descendants("option").FirstOrDefault();
                    if (hnOption != null)
                        sValue = HtmlEntity.DeEntitize(hnOption.GetAttributeValue("value", hnOption.InnerText.Trim()));
                }
                else if (hnField.Name == "input" && sType == "file")
                {
                    if (bMultipart && dcFiles.ContainsKey(hnField))
                        WritePart(msBody, sBoundary, sName, dcFiles[hnField], File.ReadAllBytes(dcFiles[hnField]));
                }
                else if (hnField.Name == "input" && (sType == "checkbox" || sType == "radio"))
                {
                    if (elField.HasAttribute("checked"))
                        sValue = elField.HasAttribute("value") ? elField.GetAttribute("value") : "on";
                }
                else if ((hnField.Name == "input" && (sType == "submit" || sType == "image" || sType == "button")) || hnField.Name == "button")
                {
                    if (hnField == hnPressed)
                        sValue = elField.GetAttribute("value");
                }
                else if (hnField.Name == "input")
                    sValue = elField.GetAttribute("value");

                if (sValue == null)
                    continue;
                if (bMultipart)
                    WritePart(msBody, sBoundary, sName, null, Encoding.UTF8.GetBytes(sValue));
                else
                    lsFields.Add(Uri.EscapeDataString(sName) + "=" + Uri.EscapeDataString(sValue));
            }

            string sAction = Resolve(elForm.GetAttribute("action"));
            if (elForm.GetAttribute("method").ToLowerInvariant() != "post")
            {
                wbBrowser.Request(sAction.Split('?')[0] + "?" + String.Join("&", lsFields), null, null, true);
            }
            else if (bMultipart)
            {
                byte[] abEnd = Encoding.UTF8.GetBytes("--" + sBoundary + "--\r\n");
                msBody.Write(abEnd, 0, abEnd.Length);
                wbBrowser.Request(sAction, msBody.ToArray(), "multipart/form-data; boundary=" + sBoundary, true);
            }
            else
            {
                wbBrowser.Request(sAction, Encoding.UTF8.GetBytes(String.Join("&", lsFields)), "application/x-www-form-urlencoded", true);
            }
        }

        private static void WritePart(MemoryStream msBody, string sBoundary, string sName, string sFile, byte[] abData)
        {
            string sHeader = "--" + sBoundary + "\r\nContent-Disposition: form-data; name=\"" + sName + "\"" +
                (sFile == null ? "" : "; filename=\"" + Path.GetFileName(sFile) + "\"\r\nContent-Type: application/octet-stream") + "\r\n\r\n";
            byte[] abHeader = Encoding.UTF8.GetBytes(sHeader);
            msBody.Write(abHeader, 0, abHeader.Length);
            msBody.Write(abData, 0, abData.Length);
            msBody.Write(new byte[] { 13, 10 }, 0, 2);
        }

        public IAttribute CreateAttribute(string name) { throw new NotSupportedException(); }
        public IElement CreateElement(string tagName) { throw new NotSupportedException(); }
        public IElement GetElement(int x, int y) { return null; }
        public void Write(string text) { throw new NotSupportedException(); }
        public IElement Active => null;
        public string ActiveLinkColor { get; set; }
        /// <summary>
        /// Returns every a element, whereas a browser's anchors collection holds only a elements
        /// that have a name attribute.
        /// </summary>
        public IElementCollection Anchors => Elements(hnNode.Descendants("a"));
        public IElementCollection Applets => Elements(new HtmlNode[0]);
        public string BackColor { get; set; }
        public string Background { get; set; }
        public string Charset { get; set; }
        /// <summary>
        /// A plain stored string, not tied to the cookie jar that Fetch uses, whereas a browser's
        /// document cookie reads and writes the page's cookies.
        /// </summary>
        public string Cookie { get; set; }
        public IDocumentType DocType => null;
        public string Domain => new Uri(sUrl).Host;
        public string ForeColor { get; set; }
        public IElementCollection Images => Elements(hnNode.Descendants("img"));
        public IDOMImplementation Implementation => null;
        public string LinkColor { get; set; }
        public IStylesheetList Stylesheets => null;
        public string VisitedLinkColor { get; set; }
        public IWindow Window => null;
#pragma warning disable 0067
        public event EventHandler LoadStopped;
#pragma warning restore 0067
    }
}
