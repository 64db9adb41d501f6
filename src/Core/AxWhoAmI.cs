using System.Collections.Generic;
using System.Linq;
using Renlerio.Core.Utility;
using Renlerio.MPC.Common.Integration.MSAx;

namespace Renlerio.MSAx.Core
{
   /// <summary>The AX user that the integrator works as, with the user's security roles.</summary>
   public class AxWhoAmI
   {
      private List<AxRole> _roles = new List<AxRole>();

      public AxWhoAmI(string userId, bool isServiceAccount, AxIdentifier axIdentifier, string alias, string fullName, string company)
      {
         UserId = userId;
         IsServiceAccount = isServiceAccount;
         AxIdentifier = axIdentifier;
         Alias = alias;
         FullName = fullName;
         Company = company;
      }

      public string UserId { get; }
      public bool IsServiceAccount { get; }
      public AxIdentifier AxIdentifier { get; }
      public string Alias { get; }
      public string FullName { get; }
      public string Company { get; }
      public IEnumerable<AxRole> Roles => _roles;

      public void SetRoles(IEnumerable<AxRole> roles) => _roles = roles.ToList();

      /// <summary>True when the user holds any of the roles, named by id or by name.</summary>
      public bool HasAnyRole(IEnumerable<string> roles) =>
         roles.Any(r => _roles.Any(mine => mine.Id.AreEqual(r) || mine.Name.AreEqual(r)));
   }

   public class AxRole
   {
      public AxRole(string id, string name) { Id = id; Name = name; }
      public string Id { get; }
      public string Name { get; }
   }

   /// <summary>Values kept for the process across integrators.</summary>
   public static class AxCache
   {
      /// <summary>Worker ids by AX user id.</summary>
      public static Dictionary<string, string> HcmWorkerIds { get; } = new Dictionary<string, string>();
   }
}
