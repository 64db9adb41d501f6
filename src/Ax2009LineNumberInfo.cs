/*
 * Adapts an MSAxEntity to a line number source: the constructor copies the entity's LineNum and
 * Exp_ properties into the base values, and SetLineNum writes a new number onto the entity before
 * calling the base.
 */
using Renlerio.MSAx.Core;
using Renlerio.MSAx.Core.Sdk;

namespace Renlerio.MSAx.Web.Integrator
{
    public class Ax2009LineNumberInfo : LineNumberInfoSource<MSAxEntity>
    {
        public Ax2009LineNumberInfo(MSAxEntity sourceObject)
        {
            SourceObject = sourceObject;
            // An absent or null LineNum reads as 0.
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
