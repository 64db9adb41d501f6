// Stand-in for a Microsoft Dynamics AX OData endpoint: entity sets held in memory, seeded from a JSON data file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pred = System.Func<Newtonsoft.Json.Linq.JObject, bool>;

class BadRequest : Exception { public BadRequest(string message) : base(message) { } }

static class Program
{
    static readonly Dictionary<string, List<JObject>> Sets = new Dictionary<string, List<JObject>>(StringComparer.Ordinal);
    static string baseUrl;

    static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out var port)) { Console.Error.WriteLine("usage: AxServer.exe PORT [DATAFILE]"); return 2; }
        var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ax-data.json");
        if (args.Length > 1 || File.Exists(dataFile)) // an explicitly named file must exist
            foreach (var p in ((JObject)Parse(File.ReadAllText(dataFile))).Properties())
                Sets[p.Name] = p.Value.Children<JObject>().ToList();

        baseUrl = "http://localhost:" + port + "/";
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        Console.WriteLine("AX stand-in listening on " + baseUrl);
        Console.Out.Flush();
        while (true)
        {
            var ctx = listener.GetContext(); // one request at a time, so the data needs no lock
            try { try { Handle(ctx); } catch (BadRequest e) { Send(ctx, 400, Error(e.Message)); } }
            catch (Exception e) { Console.Error.WriteLine(e); try { Send(ctx, 500, Error(e.Message)); } catch { } }
        }
    }

    static void Handle(HttpListenerContext ctx)
    {
        var raw = ctx.Request.RawUrl;
        int q = raw.IndexOf('?');
        var path = q < 0 ? raw : raw.Substring(0, q);
        var query = (q < 0 ? "" : raw.Substring(q + 1)).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split(new[] { '=' }, 2)).Select(p => (Key: Decode(p[0]), Value: p.Length > 1 ? Decode(p[1]) : "")).ToList();
        var target = Regex.Match(path.StartsWith("/data/") ? Uri.UnescapeDataString(path.Substring(6)) : "", @"^([^(]+)(?:\((.*)\))?$", RegexOptions.Singleline);
        if (!target.Success) throw new BadRequest("Expected /data/Set or /data/Set(keys), got " + path);
        var setName = target.Groups[1].Value;
        var keys = target.Groups[2].Success ? ParseKeys(target.Groups[2].Value) : null;
        Sets.TryGetValue(setName, out var rows);
        var method = ctx.Request.HttpMethod;
        var select = query.LastOrDefault(p => p.Key == "$select").Value;

        // An unknown set name gives an empty collection here, and POST creates the set, whereas an
        // OData service answers 404 for an entity set it does not define.
        if (keys == null && method == "GET") Send(ctx, 200, Collection(ctx, setName, rows ?? new List<JObject>(), query, select));
        else if (keys == null && method == "POST")
        {
            var entity = ReadBody(ctx);
            if (rows == null) Sets[setName] = rows = new List<JObject>();
            rows.Add(entity);
            // The posted object is stored and echoed exactly as sent, with no key check, no
            // defaults and no duplicate rejection. Finance and Operations instead validates the
            // record and returns it with its defaults filled in.
            Send(ctx, 201, entity);
        }
        else if (keys == null || (method != "GET" && method != "PATCH" && method != "DELETE")) throw new BadRequest("Unsupported request: " + method + " " + path);
        else
        {
            var found = rows?.FirstOrDefault(e => keys.All(k => string.Equals(Str(e[k.Key]), k.Value, StringComparison.OrdinalIgnoreCase)));
            if (found == null) Send(ctx, 404, Error("No " + setName + " entity matches (" + string.Join(",", keys.Select(k => k.Key + "=" + k.Value)) + ")"));
            else if (method == "GET") Send(ctx, 200, Project(found, select));
            else if (method == "PATCH")
            {
                foreach (var p in ReadBody(ctx).Properties()) found[p.Name] = p.Value.DeepClone();
                Send(ctx, 204, null);
            }
            else { rows.Remove(found); Send(ctx, 204, null); }
        }
    }

    static JObject Collection(HttpListenerContext ctx, string setName, List<JObject> rows, List<(string Key, string Value)> query, string select)
    {
        string Option(string name) => query.LastOrDefault(p => p.Key == name).Value;
        int? Int(string name) => Option(name) is string v ? (int.TryParse(v, out var n) && n >= 0 ? n : throw new BadRequest("Bad " + name + ": " + v)) : (int?)null;

        IEnumerable<JObject> result = rows;
        // Only $filter, $orderby, $skip and $select are read here; $top, $count and $expand are
        // ignored, whereas OData applies them.
        var filter = Option("$filter");
        if (!string.IsNullOrWhiteSpace(filter)) result = result.Where(Filter.Parse(filter));
        var order = (Option("$orderby") ?? "").Split(',').Select(p => p.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Where(p => p.Length > 0)
            .Select(p => (Field: p[0], Desc: p.Length > 1 && p[1].Equals("desc", StringComparison.OrdinalIgnoreCase))).ToList();
        if (order.Count > 0)
            result = result.OrderBy(e => e, Comparer<JObject>.Create((x, y) =>
            {
                foreach (var o in order) { int c = Compare(x[o.Field], y[o.Field]); if (c != 0) return o.Desc ? -c : c; }
                return 0;
            }));
        int skip = Int("$skip") ?? 0;
        var list = result.Skip(skip).ToList();

        // Without a Prefer odata.maxpagesize header, every matching row comes back in a single
        // response. Finance and Operations pages large results on its own and adds a next link.
        var m = Regex.Match(ctx.Request.Headers["Prefer"] ?? "", @"odata\.maxpagesize\s*=\s*(\d+)", RegexOptions.IgnoreCase);
        int size = m.Success ? int.Parse(m.Groups[1].Value) : 0;
        bool more = size > 0 && list.Count > size;
        var body = new JObject { ["value"] = new JArray(list.Take(more ? size : list.Count).Select(e => Project(e, select))) };
        if (more)
        {
            var parts = query.Where(p => p.Key != "$skip").Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)).ToList();
            parts.Add("$skip=" + (skip + size));
            body["@odata.nextLink"] = baseUrl + "data/" + Uri.EscapeDataString(setName) + "?" + string.Join("&", parts);
        }
        return body;
    }

    static JObject Project(JObject entity, string select)
    {
        if (string.IsNullOrWhiteSpace(select)) return entity;
        var fields = select.Split(',').Select(f => f.Trim()).Where(f => f.Length > 0 && entity[f] != null).Distinct();
        return new JObject(fields.Select(f => new JProperty(f, entity[f])));
    }

    // Missing/null sorts first; two numbers compare numerically; anything else as strings, ignoring case.
    static int Compare(JToken a, JToken b)
    {
        string sa = Str(a), sb = Str(b);
        if (sa == null || sb == null) return (sa == null ? 0 : 1) - (sb == null ? 0 : 1);
        if ((a.Type == JTokenType.Integer || a.Type == JTokenType.Float) && (b.Type == JTokenType.Integer || b.Type == JTokenType.Float))
            return Convert.ToDecimal(((JValue)a).Value, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(((JValue)b).Value, CultureInfo.InvariantCulture));
        return string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
    }

    // String form of a JSON value; null when missing or JSON null.
    public static string Str(JToken t)
    {
        if (t == null || t.Type == JTokenType.Null) return null;
        return t is JValue v ? Convert.ToString(v.Value, CultureInfo.InvariantCulture) : t.ToString(Formatting.None);
    }

    // Parses "Key='v',Key2=5" (already URL-decoded) into name/value pairs.
    static Dictionary<string, string> ParseKeys(string s)
    {
        var t = Tokenize(s);
        var keys = new Dictionary<string, string>();
        for (int i = 0; i < t.Count; i += 4)
        {
            if (i + 2 >= t.Count || t[i + 1].Text != "=" || (i + 3 < t.Count && t[i + 3].Text != ",")) throw new BadRequest("Bad key syntax: " + s);
            keys[t[i].Text] = t[i + 2].Text;
        }
        return keys;
    }

    // Splits keys or a $filter into 'quoted' literals ('' is an escaped quote), single-character punctuation and words.
    static readonly Regex Token = new Regex(@"\G\s*(?:'((?:[^']|'')*)'|([(),=]|[^\s(),=']+))");

    public static List<(string Text, bool Quoted)> Tokenize(string s)
    {
        var toks = new List<(string, bool)>();
        s = s.Trim();
        for (int i = 0; i < s.Length; )
        {
            var m = Token.Match(s, i);
            if (!m.Success) throw new BadRequest("Cannot parse: " + s.Substring(i));
            toks.Add(m.Groups[1].Success ? (m.Groups[1].Value.Replace("''", "'"), true) : (m.Groups[2].Value, false));
            i += m.Length;
        }
        return toks;
    }

    static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    static JToken Parse(string json)
    {
        using (var r = new JsonTextReader(new StringReader(json)) { FloatParseHandling = FloatParseHandling.Decimal, DateParseHandling = DateParseHandling.None })
            return JToken.ReadFrom(r);
    }

    static JObject ReadBody(HttpListenerContext ctx)
    {
        using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            try { return Parse(reader.ReadToEnd()) as JObject ?? throw new BadRequest("Body must be a JSON object"); }
            catch (JsonReaderException e) { throw new BadRequest("Bad JSON body: " + e.Message); }
    }

    static JObject Error(string message) => new JObject { ["error"] = new JObject { ["message"] = message } };

    static void Send(HttpListenerContext ctx, int status, JToken body)
    {
        var bytes = body == null ? new byte[0] : new UTF8Encoding(false).GetBytes(body.ToString(Formatting.None));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }
}

// $filter: clauses "Field eq value" joined by and/or (and binds tighter) with parentheses; '*' in quoted values is a wildcard.
class Filter
{
    List<(string Text, bool Quoted)> toks;
    int pos;

    public static Pred Parse(string s)
    {
        var f = new Filter { toks = Program.Tokenize(s) };
        var result = f.Or();
        if (f.pos < f.toks.Count) throw new BadRequest("Unexpected '" + f.toks[f.pos].Text + "' in $filter");
        return result;
    }

    bool IsWord(string w) => pos < toks.Count && !toks[pos].Quoted && toks[pos].Text.Equals(w, StringComparison.OrdinalIgnoreCase);
    void Expect(string w) { if (!IsWord(w)) throw new BadRequest("Expected '" + w + "' in $filter"); pos++; }
    (string Text, bool Quoted) Next() => pos < toks.Count ? toks[pos++] : throw new BadRequest("Unexpected end of $filter");
    Pred Or() => Chain("or", And, (a, b) => e => a(e) || b(e));
    Pred And() => Chain("and", Clause, (a, b) => e => a(e) && b(e));

    Pred Chain(string word, Func<Pred> operand, Func<Pred, Pred, Pred> join)
    {
        var left = operand();
        while (IsWord(word)) { pos++; left = join(left, operand()); }
        return left;
    }

    Pred Clause()
    {
        if (IsWord("(")) { Expect("("); var inner = Or(); Expect(")"); return inner; }
        var field = Next();
        var op = Next().Text.ToLowerInvariant();
        var v = Next();
        // Only eq is accepted, compared case-insensitively on the value's string form. OData also
        // defines ne, gt, lt, functions and typed comparison.
        if (field.Quoted || op != "eq") throw new BadRequest("Expected 'Field eq value' in $filter");
        var pattern = new Regex("^" + Regex.Escape(v.Text).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return e => Program.Str(e[field.Text]) is string s && pattern.IsMatch(s);
    }
}
