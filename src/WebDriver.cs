/*
 * Wraps a browser control in page-driving helpers: navigating, waiting for a load, reading page
 * text, filling and clicking elements located by their name attribute, and collecting download
 * links from table rows. Every helper reads webBrowser.DomDocument anew, so it acts on whichever
 * page was loaded last; after NavigateToUrl, or a click that loads a page, WaitForPageLoad must
 * run before the next lookup. GetElement throws when no element carries the name, so every helper
 * that looks up by name throws too.
 */
namespace WebEcs
{
    using System;
    using System.Collections;
    using System.Threading;
    using System.Windows.Forms;
    using mshtml;

    public class WebDriver
    {
        private IEBrowser webBrowser;

        public WebDriver()
        {
            webBrowser = new IEBrowser();
        }

        public WebBrowser GetWebBrowser()
        {
            return webBrowser;
        }

        public void NavigateToUrl(string sUrl)
        {
            webBrowser.Navigate(sUrl);
        }

        public void WaitForPageLoad()
        {
            // Pumps window messages while waiting, so a load that completes in a UI-thread event
            // can clear Busy; a bare sleep loop on the UI thread would wait forever.
            while (webBrowser.Busy)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
        }

        public bool CheckPageForMessage(string sMessage)
        {
            // Case-sensitive substring test over the whole page text.
            return webBrowser.DomDocument.body.innerText.Contains(sMessage);
        }

        public bool CheckPageForError(string sError)
        {
            return CheckPageForMessage(sError);
        }

        public string SearchPageForMessage(string sMessage)
        {
            string pageText = webBrowser.DomDocument.body.innerText;
            int offset = pageText.IndexOf(sMessage);
            // Returns everything from the first match to the end of the page, e.g. searching
            // 'Total' in 'A Total: 5' gives 'Total: 5'; an empty string when absent.
            return (offset < 0) ? "" : pageText.Substring(offset);
        }

        public void SetEditBoxValue(string sName, string sValue)
        {
            GetElement(sName).setAttribute("value", sValue);
        }

        public void ClickAndSetEditBox(string sName, string sValue)
        {
            IHTMLElement editBox = GetElement(sName);
            editBox.click();
            editBox.setAttribute("value", sValue);
        }

        public void ClickButton(string sName)
        {
            GetElement(sName).click();
        }

        public bool ClickLink(string sLink)
        {
            foreach (IHTMLElement link in webBrowser.DomDocument.getElementsByTagName("a"))
            {
                // Clicks the first anchor whose trimmed text equals sLink exactly, or whose href
                // attribute equals it; returns false without clicking when none matches.
                if (link.innerText.Trim().Equals(sLink) || sLink.Equals(link.getAttribute("href")))
                {
                    link.click();
                    return true;
                }
            }
            return false;
        }

        public void SetDropBoxValue(string sName, string sText)
        {
            IHTMLElement dropBox = GetElement(sName);
            // Every option whose trimmed text equals sText writes the value, so with duplicate
            // texts the last one wins; an option with no value attribute falls back to its text,
            // and when nothing matches the box keeps its value.
            foreach (IHTMLElement option in dropBox.getElementsByTagName("option"))
            {
                if (option.innerText.Trim().Equals(sText))
                {
                    dropBox.setAttribute("value", option.getAttribute("value") ?? sText);
                }
            }
        }

        public void SetDropBoxValueAlternate(string sName, string sValue)
        {
            GetElement(sName).setAttribute("value", sValue);
        }

        public void GetNewFileNamesAndLinksWithoutFilterByRange(ArrayList alFileTypes, string sLinkLabel, Hashtable htFileList)
        {
            // Passing null dates turns off the date filter.
            GetFileNamesAndLinksWithoutFilterByRange(alFileTypes, null, sLinkLabel, htFileList);
        }

        public void GetFileNamesAndLinksWithoutFilterByRange(ArrayList alFileTypes, ArrayList alDates, string sLinkLabel, Hashtable htFileList)
        {
            foreach (IHTMLElement row in webBrowser.DomDocument.getElementsByTagName("tr"))
            {
                ArrayList cells = new ArrayList();
                foreach (IHTMLElement cell in row.getElementsByTagName("td"))
                {
                    cells.Add(cell.innerText.Trim());
                }
                // Keeps a row only if it has at least three cells, its second cell is in
                // alFileTypes and, when dates are given, its third is in alDates; e.g. cells ['a',
                // 'T', 'x'] with types ['T'] and no dates pass.
                if ((cells.Count < 3) || !alFileTypes.Contains(cells[1]) || ((alDates != null) && !alDates.Contains(cells[2])))
                {
                    continue;
                }
                foreach (IHTMLElement link in row.getElementsByTagName("a"))
                {
                    if (link.innerText.Trim().Equals(sLinkLabel))
                    {
                        // Keyed by the first cell, so a later row with the same name replaces the
                        // earlier link.
                        htFileList[cells[0]] = link.getAttribute("href");
                    }
                }
            }
        }

        private IHTMLElement GetElement(string sName)
        {
            // Returns the first element in document order whose name attribute matches.
            foreach (IHTMLElement element in webBrowser.DomDocument.getElementsByName(sName))
            {
                return element;
            }
            throw new Exception("Element '" + sName + "' not found on page");
        }
    }
}
