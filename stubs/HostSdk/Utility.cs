// Stand-in for the maker's shared utilities: logging to standard error, the per-process
// property cache, compression, string and collection helpers.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Renlerio.Common.Utility
{
   /// <summary>Diagnostic levels for Log.WriteDiagIf.</summary>
   public static class TraceLevel
   {
      public const int Verbose = 1;
   }

   public static class Log
   {
      /// <summary>Diagnostic messages up to this level are written (appSetting "DiagLevel").</summary>
      public static int DiagLevel { get; set; } = int.TryParse(ConfigurationManager.AppSettings["DiagLevel"], out int l) ? l : 0;

      public static void Write(string message, string category = null) =>
         Console.Error.WriteLine(category == null ? message : $"[{category}] {message}");

      public static void WriteError(string message) => Write(message, "Error");

      public static void WriteException(Exception e, string message = null) =>
         Write((message == null ? "" : message + " ") + e.GetType().Name + ": " + e.Message, "Exception");

      public static void WriteDiagIf(int level, string message, string category = null)
      {
         if (level <= DiagLevel) Write(message, category);
      }

      public static void WriteDiagIf(int level, Func<string> message, string category = null)
      {
         if (level <= DiagLevel) Write(message(), category);
      }
   }

   /// <summary>Values kept for the process, as the host keeps them for a request.</summary>
   public static class PropertyCache
   {
      public static IDictionary<string, object> Current { get; private set; } = new Dictionary<string, object>();
      public static void Init() => Current = new Dictionary<string, object>();
      public static T GetCacheValue<T>(string key) => Current.TryGetValue(key, out object v) ? (T)v : default(T);
   }
}

namespace Renlerio.Common.Diagnostics
{
   public class DiagLog
   {
      public void Write(string message) => Renlerio.Common.Utility.Log.WriteDiagIf(2, message, "Timing");
   }

   public sealed class DiagTiming : IDisposable
   {
      private readonly DiagLog _log;
      private readonly string _name;
      private readonly Stopwatch _watch = Stopwatch.StartNew();

      public DiagTiming(DiagLog log, string name) { _log = log; _name = name; }
      public void Dispose() => _log.Write($"{_name}: {_watch.ElapsedMilliseconds} ms");
   }
}

namespace Renlerio.Core.Utility
{
   public static class StringExt
   {
      public static bool AreEqual(this string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
      public static string SafeToString(this object value) => value?.ToString() ?? string.Empty;

      /// <summary>"hostheader.Name" gives "Name".</summary>
      public static string GetPropNameOnly(this string propId) => propId?.Substring(propId.LastIndexOf('.') + 1);

      public static IEnumerable<T[]> Chunk<T>(this IEnumerable<T> source, int size)
      {
         var chunk = new List<T>(size);
         foreach (T item in source)
         {
            chunk.Add(item);
            if (chunk.Count == size) { yield return chunk.ToArray(); chunk.Clear(); }
         }
         if (chunk.Count > 0) yield return chunk.ToArray();
      }
   }

   /// <summary>GZip-compressed text in base64.</summary>
   public static class CompressionUtil
   {
      public static bool DecompressFromBase64(string base64, out string text)
      {
         try
         {
            using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, Encoding.UTF8))
            {
               text = reader.ReadToEnd();
               return true;
            }
         }
         catch (Exception e) when (e is FormatException || e is InvalidDataException)
         {
            text = base64;
            return false;
         }
      }
   }
}

namespace Renlerio.Core.Utility.Collections
{
   public class CaseInsensitiveDictionary<T> : Dictionary<string, T>
   {
      public CaseInsensitiveDictionary() : base(StringComparer.OrdinalIgnoreCase) { }
   }
}

namespace Renlerio.Core.Utility.Xml
{
   public static class XmlExt
   {
      public static string FormatXml(this string xml, bool omitDeclaration) =>
         omitDeclaration ? XElement.Parse(xml).ToString() : XDocument.Parse(xml).ToString();
   }
}
