// The context and role jobs: the configurator context of a document, and the AX user's roles.
using System.Linq;
using System.Xml.Linq;
using Renlerio.MPC.Common.Integration;
using Renlerio.MPC.Common.Integration.MSAx;
using Xunit;

namespace Tests
{
   public class ContextTests : AxTest
   {
      /// <summary>
      /// Every version is checked against an order with a customer and an order without one.
      /// </summary>
      [Theory]
      [InlineData(MSAxVersion.AX2009, "SO-0001", "Fabrikam cabinets", "Fabrikam")]
      [InlineData(MSAxVersion.AX2012, "SO-0001", "Fabrikam cabinets", "Fabrikam")]
      [InlineData(MSAxVersion.AX7, "SO-0001", "Fabrikam cabinets", "Fabrikam")]
      [InlineData(MSAxVersion.AX2009, "SO-0002", "Walk-in order", "Contoso Retail")] // no customer: the company's default
      [InlineData(MSAxVersion.AX2012, "SO-0002", "Walk-in order", "Contoso Retail")]
      [InlineData(MSAxVersion.AX7, "SO-0002", "Walk-in order", "Contoso Retail")]
      public void AcquireContext_MapsTheOrderAndItsCustomer(MSAxVersion version, string order, string orderName, string customerName)
      {
         // AX2009 makes no user lookup and cannot connect without a worker setting, so the admin
         // helper supplies one for it.
         UseAxForAdmin(version);
         XElement context = XElement.Parse(Connected(MSAxConfigurableType.SalesOrder, order).AcquireContext().XmlContext);

         // The header type is the "MSAX." prefix followed by the entity type.
         Assert.Equal("MSAX.SalesOrder", (string)context.Element("headertype"));
         Assert.Equal(order, (string)context.Element("headerid"));
         Assert.Equal(orderName, (string)context.Element("ordername"));
         Assert.Equal(customerName, (string)context.Element("customername"));
      }

      /// <summary>
      /// The expected securables differ by version: AX2009 gives none, AX2012 the user and company,
      /// AX7 also the user's roles.
      /// </summary>
      [Theory]
      [InlineData(MSAxVersion.AX2009, "")] // no user lookup
      [InlineData(MSAxVersion.AX2012, "SecurableUser:admin SecurableCompany:usmf")]
      [InlineData(MSAxVersion.AX7, "SecurableUser:admin SecurableCompany:usmf SecurableRole:SALESCLERK SecurableRole:PRODUCTDESIGNER")]
      public void AcquireContext_SecurablesOfTheAxUser(MSAxVersion version, string securables)
      {
         UseAxForAdmin(version);
         WebIntegratorContext context = Connected(MSAxConfigurableType.SalesOrder, "SO-0001").AcquireContext();

         // Joined with spaces in list order, so the securables must come back in the expected
         // order.
         Assert.Equal(securables, string.Join(" ", context.Securables));
      }

      /// <summary>
      /// xUnit puts the InlineData values after the first into the params array, so each case
      /// passes one or two role names.
      /// </summary>
      [Theory]
      [InlineData(true, "GUEST", "SALESCLERK")]
      [InlineData(false, "GUEST")]
      [InlineData(true, "Product designer")] // a role matches by name too
      public void AxIsUserInRole_TrueWhenTheUserHasAnyOfTheRoles(bool expected, params string[] roles)
      {
         UseAx(MSAxVersion.AX7);
         // Single fails unless exactly one custom function is named AxIsUserInRole.
         var function = Connected(MSAxConfigurableType.SalesOrder, "SO-0001").AcquireContext()
            .CustomFunctionBuilder.CreateFunctions().Single(f => f.Name == "AxIsUserInRole");

         // The roles go in as an object array; "Product designer" is true although the securables
         // name the role PRODUCTDESIGNER, because a role's name matches as well as its id.
         Assert.Equal(expected, function.Evaluate(roles.Cast<object>().ToArray()));
      }
   }
}
