/*
 * Thin helpers that read entities through AxProxiesManager and save them through the context's
 * data bridge. IsBase64 lets the bridge tell compressed configuration XML from plain XML.
 */
using System;
using System.Collections.Generic;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MSAx.Core.Sdk;

namespace Renlerio.MSAx.Core
{
   public static class AxUtility
   {
      /// <summary>The context's document with the given id, or null.</summary>
      public static MSAxEntity GetEntityById(IDynamicServiceContext context, string id) =>
         AxProxiesManager.GetEntity(context, context.EntityIdentifier.Type, id);

      public static IEnumerable<MSAxEntity> GetEntities(IDynamicServiceContext context, MSAxConfigurableType type, string parentId) =>
         AxProxiesManager.GetEntities(context, type, new[] { parentId });

      public static void SaveEntity(IDynamicServiceContext context, MSAxEntity entity) => context.AxDataBridge.SaveEntity(entity);

      public static void SaveEntities(IDynamicServiceContext context, IEnumerable<MSAxEntity> entities)
      {
         // Entities are saved one at a time in order, and an exception stops the remaining saves.
         foreach (MSAxEntity entity in entities) context.AxDataBridge.SaveEntity(entity);
      }

      /// <summary>True for non-empty text that is base64 and not XML.</summary>
      public static bool IsBase64(string text)
      {
         // Cheap rejections come before any decoding: text starting with "<" is treated as XML,
         // and a length that is not a multiple of 4 cannot be padded base64, so a 6-character
         // string is rejected here.
         if (string.IsNullOrWhiteSpace(text) || text.TrimStart().StartsWith("<") || text.Length % 4 != 0) return false;
         try
         {
            // The decoded bytes are discarded; decoding is done only to confirm the format.
            Convert.FromBase64String(text);
            return true;
         }
         catch (FormatException)
         {
            return false;
         }
      }
   }
}
