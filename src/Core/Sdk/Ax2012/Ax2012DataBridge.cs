using Renlerio.MSAx.Core.Entities;

namespace Renlerio.MSAx.Core.Sdk.Ax2012
{
   public class Ax2012DataBridge : AxDocumentDataBridge
   {
      public Ax2012DataBridge(AxEntityIdentifier entityIdentifier) : base(entityIdentifier) { }
   }
}
