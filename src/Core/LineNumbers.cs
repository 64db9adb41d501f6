using System.Collections.Generic;
using System.Linq;
using Renlerio.Common.Utility;
using Renlerio.MSAx.Core.Sdk;

namespace Renlerio.MSAx.Core
{
   /// <summary>The line number of a document line, and the configuration line and nested position it belongs to.</summary>
   public abstract class LineNumberInfoSource<T>
   {
      public T SourceObject { get; protected set; }
      public decimal LineNum { get; protected set; }
      public int? ConfigLineNum { get; protected set; }
      public string NestedLineNum { get; protected set; }

      public virtual void SetLineNum(decimal lineNum) => LineNum = lineNum;

      internal bool IsNested => NestedLineNum?.Contains('.') == true;
   }

   /// <summary>The ways to number the lines of a document, given in document order.</summary>
   public static class LineNumberBehaviorUtility
   {
      /// <summary>Numbers every line 1, 2, 3... in order.</summary>
      public static void RewriteLineNumbers<T>(List<T> lines) where T : LineNumberInfoSource<MSAxEntity>
      {
         for (int i = 0; i < lines.Count; i++) Set(lines[i], i + 1);
      }

      /// <summary>Keeps every line's number; lines without one get the next numbers after the highest.</summary>
      public static void PreserveLineNumbers<T>(List<T> lines, string description = null) where T : LineNumberInfoSource<MSAxEntity>
      {
         decimal next = NextAfter(lines);
         foreach (T line in lines.Where(l => l.LineNum <= 0)) Set(line, next++);
         Log.WriteDiagIf(1, () => $"{description ?? "Lines"} numbered: " + string.Join(", ", lines.Select(l => l.LineNum)));
      }

      /// <summary>
      /// Keeps the numbers of the lines that are not nested; each nested line of a configuration is
      /// numbered beneath the line before it that is not nested: 3.01, 3.02...
      /// </summary>
      public static void PreserveNestedLineNumbers<T>(List<T> lines) where T : LineNumberInfoSource<MSAxEntity>
      {
         decimal next = NextAfter(lines.Where(l => !l.IsNested));
         decimal parent = 0;
         int nested = 0;
         foreach (T line in lines)
         {
            if (line.IsNested)
            {
               Set(line, parent + ++nested / 100m);
               continue;
            }
            if (line.LineNum <= 0) Set(line, next++);
            parent = line.LineNum;
            nested = 0;
         }
      }

      private static decimal NextAfter<T>(IEnumerable<T> lines) where T : LineNumberInfoSource<MSAxEntity> =>
         decimal.Floor(lines.Select(l => l.LineNum).DefaultIfEmpty(0).Max()) + 1;

      private static void Set<T>(T line, decimal lineNum) where T : LineNumberInfoSource<MSAxEntity>
      {
         if (line.LineNum != lineNum) line.SetLineNum(lineNum);
      }
   }
}
