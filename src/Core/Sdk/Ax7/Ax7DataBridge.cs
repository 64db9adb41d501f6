using System;
using Newtonsoft.Json.Linq;
using Renlerio.Common.Messaging;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Utilities.DynamicServiceProxy;
using Renlerio.MSAx.Core.Entities;

namespace Renlerio.MSAx.Core.Sdk.Ax7
{
   /// <summary>
   /// Finance and Operations: documents and their lines are separate entities, and an update sends
   /// only the properties that changed. Messages for the host go through ChannelMessageSent.
   /// </summary>
   public class Ax7DataBridge : AxDataBridge
   {
      private static readonly string[] _deliveryProperties =
         { "DeliveryAddressName", "DeliveryAddressStreet", "DeliveryAddressCity", "DeliveryAddressZipCode", "DeliveryAddressCountryRegionId" };

      public Ax7DataBridge(AxEntityIdentifier entityIdentifier, EventHandler<MessageSentEventArgs> channelMessageSent)
         : base(entityIdentifier)
      {
         ChannelMessageSent += channelMessageSent;
      }

      public event EventHandler<MessageSentEventArgs> ChannelMessageSent;

      public override string GetConfigXml()
      {
         SendDataServiceMessage();
         return base.GetConfigXml();
      }

      public override void SaveConfigurationXml(string xmlConfiguration, SaveType saveType)
      {
         SendDataServiceMessage();
         base.SaveConfigurationXml(xmlConfiguration, saveType);
      }

      private void SendDataServiceMessage() =>
         ChannelMessageSent?.Invoke(this, new MessageSentEventArgs(MessageType.Information,
            () => $"Using the Dynamics 365 for Finance and Operations data service at {Context.AxIdentifier.GetRootWebServiceUrl()}.",
            1, MessageHandling.OncePerRun, "Ax7DataService"));

      protected override JObject GetChanges(MSAxEntity entity) => entity.ToJson(p => p.State != DynamicPropertyState.Unchanged);

      /// <summary>
      /// Marks the delivery properties as changed so that they go with a partial update; a line
      /// takes the header's value where it has none.
      /// </summary>
      public static void SetDeliveryPropertiesModified(MSAxEntity entity, MSAxEntity header = null)
      {
         foreach (string name in _deliveryProperties)
         {
            if (header != null && entity.Properties[name] == null && header.Properties[name] != null)
               entity.Properties[name] = header.Properties[name];
            DynamicProperty property = entity.Properties.GetProperty(name);
            if (property != null && property.State == DynamicPropertyState.Unchanged) property.State = DynamicPropertyState.Modified;
         }
      }

      public override void Dispose()
      {
         ChannelMessageSent = null;
         base.Dispose();
      }
   }
}
