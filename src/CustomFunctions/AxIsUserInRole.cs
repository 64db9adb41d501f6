/*
 * Custom function AxIsUserInRole: given 1 to 255 arguments, it returns whether the AxWhoAmI user
 * passed to the constructor holds any of the named roles.
 */
using System.Linq;
using Renlerio.MPC.Common.CustomFunctions;
using Renlerio.MSAx.Core;

namespace Renlerio.MSAx.Web.Integrator.CustomFunctions
{
    public class AxIsUserInRole : CustomFunctionBase
    {
        public const string FunctionName = "AxIsUserInRole";

        private readonly AxWhoAmI _user;

        public AxIsUserInRole(AxWhoAmI user)
        {
            _user = user;
        }

        public override int MinArgs
        {
            get { return 1; }
        }

        public override int MaxArgs
        {
            get { return 255; }
        }

        public override string Name
        {
            get { return FunctionName; }
        }

        public override object Evaluate(object[] args)
        {
            // Each argument must be a string, since Cast<string> fails on any other type once the
            // sequence is enumerated.
            return _user.HasAnyRole(args.Cast<string>());
        }
    }
}
