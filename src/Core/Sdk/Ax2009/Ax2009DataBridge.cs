/*
 * Subclasses AxDocumentDataBridge without overriding anything, only passing the entity identifier
 * to its constructor.
 */
using Renlerio.MSAx.Core.Entities;

namespace Renlerio.MSAx.Core.Sdk.Ax2009
{
   public class Ax2009DataBridge : AxDocumentDataBridge
   {
      public Ax2009DataBridge(AxEntityIdentifier entityIdentifier) : base(entityIdentifier) { }
   }
}
