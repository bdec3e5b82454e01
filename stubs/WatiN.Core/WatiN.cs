// Stand-in for WatiN.Core, which drives Internet Explorer through COM: no registry serves WatiN,
// and there is no Internet Explorer here. It holds only the members that Program.cs calls and opens
// no window: AngleSharp loads the pages and submits the forms over HTTP, through the proxy that the
// standard http_proxy setting names. As in a browser, a table's cells are looked up in the page shown
// when they are read, and none can be read once the browser is closed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;

namespace WatiN.Core
{
    public class IE
    {
        private IBrowsingContext context = BrowsingContext.New(Configuration.Default.WithDefaultLoader());
        internal IDocument document;

        public void GoTo(String url)
        {
            document = context.OpenAsync(url).Result;
        }

        private IElement find(String id)
        {
            return document?.GetElementById(id) ?? throw new InvalidOperationException("No element with id " + id);
        }

        public TextField TextField(String id) { return new TextField(find(id)); }
        public CheckBox CheckBox(String id) { return new CheckBox(find(id)); }
        public SelectList SelectList(String id) { return new SelectList(find(id)); }
        public Button Button(String id) { return new Button(find(id), this); }
        public TableBody TableBody(String id) { return new TableBody(find(id), () => find(id)); }

        /// <summary>The page has already loaded, so a page without the text throws at once.</summary>
        public void WaitUntilContainsText(Regex regex, int seconds)
        {
            if (!regex.IsMatch(document.Body.TextContent))
            {
                throw new TimeoutException("The page does not contain " + regex);
            }
        }

        public void Close()
        {
            context.Dispose();
            document = null;
        }
    }

    public class Element(IElement node)
    {
        protected readonly IElement Node = node;

        public IEnumerable<Element> Children()
        {
            return Node.Children.Select(child => child.LocalName switch
            {
                "div" => new Div(child),
                "a" => new Link(child),
                "span" => new Span(child),
                _ => new Element(child)
            });
        }
    }

    public class TextField(IElement node) : Element(node)
    {
        public String Value { set { ((IHtmlInputElement)Node).Value = value; } }
    }

    public class CheckBox(IElement node) : Element(node)
    {
        public bool Checked { set { ((IHtmlInputElement)Node).IsChecked = value; } }
    }

    public class SelectList(IElement node) : Element(node)
    {
        public IEnumerable<Option> Options => ((IHtmlSelectElement)Node).Options.Select(option => new Option(option));
    }

    public class Option(IElement node) : Element(node)
    {
        public String Value => ((IHtmlOptionElement)Node).Value;

        public void Select()
        {
            ((IHtmlOptionElement)Node).IsSelected = true;
        }
    }

    public class Button(IElement node, IE ie) : Element(node)
    {
        /// <summary>Submits the button's form; the page that comes back becomes the current one.</summary>
        public void Click()
        {
            ie.document = ((IHtmlFormElement)Node.Closest("form")).SubmitAsync((IHtmlElement)Node).Result;
        }
    }

    public class TableBody(IElement node, Func<IElement> current) : Element(node)
    {
        public IEnumerable<TableCell> TableCells
        {
            get
            {
                foreach (var cell in current().QuerySelectorAll("td"))
                {
                    yield return new TableCell(cell);
                }
            }
        }
    }

    public class TableCell(IElement node) : Element(node) { }

    public class Div(IElement node) : Element(node)
    {
        public String ClassName => Node.ClassName;
        public IEnumerable<Span> Spans => Node.QuerySelectorAll("span").Select(span => new Span(span));
    }

    public class Link(IElement node) : Element(node)
    {
        public IEnumerable<Span> Spans => Node.QuerySelectorAll("span").Select(span => new Span(span));
    }

    public class Span(IElement node) : Element(node)
    {
        public String Text => Node.TextContent.Trim();
    }
}
