/*
 * Gives the web integrator a single custom function, AxIsUserInRole, which is built around the
 * AxWhoAmI passed to the constructor.
 */
using Renlerio.MPC.Common;
using Renlerio.MPC.Common.CustomFunctions;
using Renlerio.MPC.Common.Integration;
using Renlerio.MSAx.Core;
using System.Collections.Generic;
using Renlerio.MSAx.Web.Integrator.CustomFunctions;

namespace Renlerio.MSAx.Web.Integrator
{
    public class MSAxCustomFunctionBuilder : WebIntegratorFunctionBuilder
    {
        public MSAxCustomFunctionBuilder(AxWhoAmI whoAmI)
        {
            WhoAmI = whoAmI;
        }

        protected AxWhoAmI WhoAmI { get; }

        /// <summary>
        /// This is fixed to true because CreateFunctions always yields one function.
        /// </summary>
        public override bool HasFunctions => true;

        public override IEnumerable<CustomFunctionBase> CreateFunctions()
        {
            // Each enumeration creates a new AxIsUserInRole that shares the same WhoAmI.
            yield return new AxIsUserInRole(WhoAmI);
        }

        /// <summary>
        /// This lists the name of the one function that CreateFunctions yields.
        /// </summary>
        public override IEnumerable<string> FunctionNames()
        {
            yield return "AxIsUserInRole";
        }
    }
}
