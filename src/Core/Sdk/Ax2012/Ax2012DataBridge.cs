using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MSAx.Core.Entities;

namespace Renlerio.MSAx.Core.Sdk.Ax2012
{
   public class Ax2012DataBridge : AxDocumentDataBridge
   {
      public Ax2012DataBridge(AxEntityIdentifier entityIdentifier) : base(entityIdentifier) { }

      /// <summary>A new AX2012 sales header carries the delivery address collection, as a read one does.</summary>
      internal override void OnCreated(MSAxEntity entity)
      {
         base.OnCreated(entity);
         if (entity.ObjectType == MSAxConfigurableType.SalesOrder || entity.ObjectType == MSAxConfigurableType.SalesQuotation)
            entity.MakeValueEmptyInstance("TableDlvAddr");
      }
   }
}
