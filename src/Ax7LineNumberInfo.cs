/*
 * Wraps an MSAxEntity for line numbering, using its Exp_orderindex property as the line number
 * that is read at construction and rewritten in SetLineNum.
 */
using Renlerio.MSAx.Core;
using Renlerio.MSAx.Core.Sdk;

namespace Renlerio.MSAx.Web.Integrator
{
    public class Ax7LineNumberInfo : LineNumberInfoSource<MSAxEntity>
    {
        public Ax7LineNumberInfo(MSAxEntity sourceObject)
        {
            SourceObject = sourceObject;
            // The line number comes from Exp_orderindex, not LineNum; null becomes 0.
            LineNum = ((decimal?)sourceObject.Properties["Exp_orderindex"]).GetValueOrDefault();
            ConfigLineNum = (int?)sourceObject.Properties["Exp_linenumber"];
            NestedLineNum = sourceObject.Properties["Exp_nestedlinenumber"] as string;
        }

        public override void SetLineNum(decimal lineNum)
        {
            SourceObject.Properties["Exp_orderindex"] = lineNum;
            base.SetLineNum(lineNum);
        }
    }
}
