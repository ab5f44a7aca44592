// Stand-in for the Windows event log, used off Windows only: see EventLogReader.
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace System.Diagnostics.Eventing.Reader;

/// <summary>Gives event queries Windows' timediff(@SystemTime): the milliseconds from that time to now.</summary>
internal class EventQueryContext : XsltContext, IXsltContextFunction
{
    /// <summary>
    /// Only timediff is resolved here; any other function, such as Band, which Windows' event
    /// queries accept, throws XPathException in this stub.
    /// </summary>
    public override IXsltContextFunction ResolveFunction(string prefix, string name, XPathResultType[] argTypes) =>
        name == "timediff" ? this : throw new XPathException("Unknown function " + name);

    public object Invoke(XsltContext xsltContext, object[] args, XPathNavigator docContext)
    {
        var times = (XPathNodeIterator)args[0];
        return times.MoveNext()
            ? (DateTime.UtcNow - XmlConvert.ToDateTime(times.Current!.Value, XmlDateTimeSerializationMode.Utc)).TotalMilliseconds
            : double.NaN;
    }

    public int Minargs => 1;
    public int Maxargs => 1;
    public XPathResultType ReturnType => XPathResultType.Number;
    public XPathResultType[] ArgTypes => [XPathResultType.NodeSet];

    public override IXsltContextVariable ResolveVariable(string prefix, string name) => throw new XPathException("Unknown variable " + name);
    public override bool Whitespace => true;
    public override bool PreserveWhitespace(XPathNavigator node) => true;
    public override int CompareDocument(string baseUri, string nextbaseUri) => 0;
}
