// The config picker job: pages of the documents that have a saved configuration.
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using Renlerio.MPC.Common.Integration.MSAx;
using Renlerio.MPC.Common.Integration.Query;
using Renlerio.MSAx.Web.Integrator;
using Xunit;

namespace Tests
{
   /// <summary>
   /// Each test picks an AX version, connects an integrator and asks it for picker rows. The
   /// expected keys are worked out separately from the raw AX rows, so only the checks of specific
   /// rows name order numbers.
   /// </summary>
   public class PickerTests : AxTest
   {
      /// <summary>The query the host builds from the default picker XML, as example/Program.cs does.</summary>
      private static SimpleQuery Query(MSAxIntegrator integrator, string entityType, int page = 1, object token = null, string filter = null)
      {
         // The picker XML is parsed on every call, so the columns, sort order and page size come
         // from that XML rather than from values fixed here.
         XElement picker = XElement.Parse(integrator.GetDefaultConfigPickerXml());
         // First throws if no entity element carries the requested name.
         XElement entity = picker.Descendants("entity").First(e => (string)e.Attribute("name") == entityType);
         // Columns keep their XML order, and the first one is the column a filter condition is
         // placed on.
         var columns = entity.Element("columns").Elements("column").Select(c => new Column((string)c.Attribute("name"))).ToList();
         // Any dir value other than "D", including a missing attribute, sorts ascending.
         var sort = entity.Element("sortOrder").Elements("column")
            .Select(c => new Sort(c.Value, (string)c.Attribute("dir") == "D" ? SortDirection.Descending : SortDirection.Ascending));
         // A null filter leaves the criteria null, so the query is unfiltered.
         Filter criteria = null;
         if (filter != null)
         {
            criteria = new Filter();
            criteria.Conditions.Add(new Condition(columns[0].Name, filter));
         }
         // The page size is taken from the first rowsPerPage element anywhere in the picker XML,
         // and the page number and token pass straight through for continuation requests.
         return new SimpleQuery(entityType, columns, criteria, sort, page, (int)picker.Descendants("rowsPerPage").First(), token);
      }

      /// <summary>
      /// Reads the composite "key" column of each row in returned order.
      /// </summary>
      private static List<string> Numbers(SimpleQueryResponse response) =>
         response.Data.Rows.Cast<DataRow>().Select(r => (string)r["key"]).ToList();

      /// <summary>The keys of the configured sales orders, newest first, read straight from the stand-in.</summary>
      private List<string> ConfiguredOrders()
      {
         // Configured sales-order ids go into a set that is used only for membership, so the order
         // comes from the header query.
         var configured = new HashSet<string>(Ax.Rows("ExpConfigurations?$filter=ConfigType eq 'SalesOrder'").Select(c => (string)c["ConfigId"]));
         // Keeps configured headers, newest number first, and appends ":SalesOrder" to match the
         // picker's key format, e.g. SO-0060 becomes "SO-0060:SalesOrder".
         return Ax.Rows("ExpSalesOrderHeaders?$orderby=SalesOrderNumber desc").Select(h => (string)h["SalesOrderNumber"])
            .Where(configured.Contains).Select(n => n + ":SalesOrder").ToList();
      }

      [Theory]
      [InlineData(MSAxVersion.AX2009)]
      [InlineData(MSAxVersion.AX2012)]
      [InlineData(MSAxVersion.AX7)]
      public void Picker_FirstPage_ListsTheNewestConfiguredOrders(MSAxVersion version)
      {
         UseAxForAdmin(version);
         MSAxIntegrator integrator = Connected();

         SimpleQueryResponse page = integrator.RetrieveConfigurableEntityRows(Query(integrator, "SalesOrder"));

         // SO-0056, SO-0049, SO-0042 and SO-0035 lie in this range and have no configuration.
         Assert.Equal(ConfiguredOrders().Take(25), Numbers(page));
         Assert.True(page.MoreDataExists);
         DataRow first = page.Data.Rows[0];
         // ItemArray checks both the values and the column order: number, name, customer, then the
         // composite key last.
         Assert.Equal(new object[] { "SO-0060", "Order 60", "C-0001", "SO-0060:SalesOrder" }, first.ItemArray);
      }

      [Fact]
      public void Picker_NextPages_ContinueAfterTheLastOrderShown()
      {
         UseAx(MSAxVersion.AX7);
         MSAxIntegrator integrator = Connected();
         SimpleQueryResponse first = integrator.RetrieveConfigurableEntityRows(Query(integrator, "SalesOrder"));

         // Each request passes the previous response's token together with the next page number,
         // so the third page chains off the second's token, not the first's.
         SimpleQueryResponse second = integrator.RetrieveConfigurableEntityRows(Query(integrator, "SalesOrder", 2, first.PagingToken));
         SimpleQueryResponse third = integrator.RetrieveConfigurableEntityRows(Query(integrator, "SalesOrder", 3, second.PagingToken));

         // Page 1 read 50 source headers ahead, page 2 reads the source to its end and still has one left over.
         Assert.Equal(ConfiguredOrders().Skip(25).Take(25), Numbers(second));
         Assert.True(second.MoreDataExists);
         // The last page holds only the oldest configured order and reports no further data.
         Assert.Equal(new[] { "SO-0001:SalesOrder" }, Numbers(third));
         Assert.False(third.MoreDataExists);
      }

      [Fact]
      public void Picker_Filter_NarrowsToMatchingConfiguredOrders()
      {
         UseAx(MSAxVersion.AX7);
         MSAxIntegrator integrator = Connected();

         SimpleQueryResponse page = integrator.RetrieveConfigurableEntityRows(Query(integrator, "SalesOrder", filter: "001"));

         // Contains on the composite key matches the same text as on the order number, because the
         // ":SalesOrder" suffix holds no digits.
         Assert.Equal(ConfiguredOrders().Where(k => k.Contains("001")), Numbers(page));
         // Ten rows is less than a full page, which is why MoreDataExists must be false.
         Assert.Equal(10, page.Data.Rows.Count);
         Assert.False(page.MoreDataExists);
      }

      [Fact]
      public void Picker_Quotations_ListsOnlyThoseWithAConfiguration()
      {
         UseAx(MSAxVersion.AX7);
         MSAxIntegrator integrator = Connected();

         SimpleQueryResponse page = integrator.RetrieveConfigurableEntityRows(Query(integrator, "SalesQuotation"));

         Assert.Equal(new[] { "QT-0003:SalesQuotation", "QT-0001:SalesQuotation" }, Numbers(page));
         // Quotation rows carry the columns the quotation entity declares in the picker XML, so
         // names differ from sales orders.
         Assert.Equal("Fabrikam doors", page.Data.Rows[0]["SalesQuotationName"]);
         Assert.Equal("C-0002", page.Data.Rows[0]["RequestingCustomerAccountNumber"]);
      }
   }
}
