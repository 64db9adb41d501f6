// Stand-in for the host's common types: securables, messages, custom functions and the
// configuration state that the host keeps for a user.
using System;
using System.Collections.Generic;
using System.Linq;
using Renlerio.Common.Messaging;
using Renlerio.MPC.Common.CustomFunctions;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.StateManagement;

namespace Renlerio.Common
{
   public enum SecurableTypeId { SecurableUser, SecurableCompany, SecurableRole }

   public class TypedSecurableId
   {
      public TypedSecurableId(SecurableTypeId type, string id, string name) { Type = type; Id = id; Name = name; }
      public SecurableTypeId Type { get; }
      public string Id { get; }
      public string Name { get; }
      public override string ToString() => $"{Type}:{Id}";
   }

   /// <summary>The licence that an integrator hands the host with its context.</summary>
   public class LicenseInfo
   {
      private LicenseInfo(string name) { Name = name; }
      public string Name { get; }
      public static LicenseInfo Unlimited { get; } = new LicenseInfo("Unlimited");
   }
}

namespace Renlerio.Common.Messaging
{
   public enum MessageType { Phase, Step, Information, Warning, Error }
   public enum MessageHandling { Always, OncePerRun }

   public class MessageSentEventArgs : EventArgs
   {
      public MessageSentEventArgs(MessageType type, Func<string> funcGetMessage, int diagnosticLevel,
         MessageHandling handling = MessageHandling.Always, string messageName = null)
      {
         MessageType = type; FuncGetMessage = funcGetMessage; DiagnosticLevel = diagnosticLevel;
         Handling = handling; MessageName = messageName;
      }

      public MessageType MessageType { get; }
      public Func<string> FuncGetMessage { get; }
      public int DiagnosticLevel { get; }
      public MessageHandling Handling { get; }
      public string MessageName { get; }
   }
}

namespace Renlerio.MPC.Common
{
   /// <summary>Hands the host the custom functions that its rules may call by name.</summary>
   public abstract class WebIntegratorFunctionBuilder
   {
      public virtual bool HasFunctions => false;
      public virtual IEnumerable<CustomFunctionBase> CreateFunctions() => Enumerable.Empty<CustomFunctionBase>();
      public virtual IEnumerable<string> FunctionNames() => Enumerable.Empty<string>();
   }
}

namespace Renlerio.MPC.Common.CustomFunctions
{
   public abstract class CustomFunctionBase
   {
      public abstract string Name { get; }
      public abstract int MinArgs { get; }
      public abstract int MaxArgs { get; }
      public abstract object Evaluate(object[] args);
   }
}

namespace Renlerio.MPC.Common.StateManagement
{
   public class CompatEngine
   {
      public string Id { get; } = Guid.NewGuid().ToString();
   }

   /// <summary>The configuration in progress for the user.</summary>
   public class CompatEngineGraph
   {
      public CompatEngine CompatEngine { get; private set; } = new CompatEngine();
      public string XmlConfiguration { get; set; }
      public bool IsConfigurationInProgress { get; set; }
      public void Clear() => CompatEngine = new CompatEngine();
   }

   public class UserState
   {
      private static UserState _current;
      public CompatEngineGraph CompatEngineGraph { get; } = new CompatEngineGraph();
      public SaveContext SaveContext { get; set; } = new SaveContext();

      public static UserState Get(bool create)
      {
         if (_current == null && create) _current = new UserState();
         return _current;
      }
   }
}

namespace Renlerio.Common.Configurator
{
   public static class ConfigurationMgr
   {
      /// <summary>Saves the configuration in progress of the given engines through the integrator.</summary>
      public static void Save(WebIntegratorBase integrator, IEnumerable<string> engineIds, UserState userState)
      {
         CompatEngineGraph graph = userState.CompatEngineGraph;
         if (!engineIds.Contains(graph.CompatEngine.Id)) return;
         if (!integrator.SaveConfiguration(graph.XmlConfiguration, userState.SaveContext))
            throw new InvalidOperationException("The integrator did not save the configuration.");
      }
   }
}
