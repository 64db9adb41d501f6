/*
 * Wraps an MSAxEntity for line numbering: it reads LineNum, Exp_linenumber and
 * Exp_nestedlinenumber into the base, and SetLineNum stores the new value on the entity and sets
 * LineNumSpecified before calling the base.
 */
using Renlerio.MSAx.Core;
using Renlerio.MSAx.Core.Sdk;

namespace Renlerio.MSAx.Web.Integrator
{
    public class Ax2012LineNumberInfo : LineNumberInfoSource<MSAxEntity>
    {
        public Ax2012LineNumberInfo(MSAxEntity sourceObject)
        {
            SourceObject = sourceObject;
            // If LineNum is null, the value becomes 0.
            LineNum = ((decimal?)sourceObject.Properties["LineNum"]).GetValueOrDefault();
            ConfigLineNum = (int?)sourceObject.Properties["Exp_linenumber"];
            NestedLineNum = sourceObject.Properties["Exp_nestedlinenumber"] as string;
        }

        public override void SetLineNum(decimal lineNum)
        {
            SourceObject.Properties["LineNum"] = lineNum;
            SourceObject.Properties["LineNumSpecified"] = true;

            base.SetLineNum(lineNum);
        }
    }
}
