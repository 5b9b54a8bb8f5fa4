using System.Linq;
using CaldaRen.Code;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace CaldaRen.Tests
{
	/// <summary>
	/// The rules by which Element parses a formula into its tree and evaluates it.
	/// </summary>
	public class ElementTests
	{
		static Element Parse(Host host, string formula)
		{
			Explorer explorer = host.Explore(host.Sheet(1).get_Range("B1"));
			// The element is built from the text and the explorer's parser, and PreProcess runs
			// before any test reads its children.
			var element = new Element(Host.Field<Parser>(explorer, "_parser"), null, formula, true, 0);
			element.PreProcess();
			return element;
		}

		static string[] Texts(Element element)
		{
			return element.Children.Select(c => c.DisplayElement).ToArray();
		}

		static Element Explored(Host host, string address, string formula)
		{
			return Host.Field<Parser>(host.Explore(host.Set(address, formula)), "_parser").RootElement;
		}

		[Fact]
		public void Operators_FollowPrecedence_AndSignsTakeOneOperand()
		{
			using (var host = new Host())
			{
				// Operators of equal precedence form one flat level, so A1+B1-C1 has three
				// children. In 1+2*3^2 the product is one operand of the sum, and 3^2 is the
				// product's second child, with children 3 and 2.
				Assert.Equal(new[] { "A1", "B1", "C1" }, Texts(Parse(host, "=A1+B1-C1")));
				Element sum = Parse(host, "=1+2*3^2");
				Assert.Equal(new[] { "1", "2*3^2" }, Texts(sum));
				Assert.Equal(new[] { "3", "2" }, Texts(sum.Children[1].Children[1]));
				// Comparison binds more loosely than &, so B1&"x" stays a single operand of >=.
				Assert.Equal(new[] { "A1", "B1&\"x\"" }, Texts(Parse(host, "=A1>=B1&\"x\"")));
				// A leading minus is a sign with a single operand, yet it still carries the
				// Operator flag.
				Element sign = Parse(host, "=-A1+5").Children[0];
				Assert.Equal(new[] { "A1" }, Texts(sign));
				Assert.True(sign.ParseFlags.HasFlag(ParseFlags.Operator));
				// The + in 1E+5 belongs to the number, and a trailing % gives a node with one
				// child. Doubled parentheses add no levels, leaving 1 and 2.
				Assert.Equal(new[] { "1E+5", "2" }, Texts(Parse(host, "=1E+5*2")));
				Assert.Equal(new[] { "50" }, Texts(Parse(host, "=50%")));
				Assert.Equal(new[] { "1", "2" }, Texts(Parse(host, "=((1+2))")));
			}
		}

		[Fact]
		public void Functions_GiveOneNamedChildPerArgument()
		{
			using (var host = new Host())
			{
				Element sum = Parse(host, "=SUM(A1, ,B2)");
				Assert.Equal(ParseFlags.Function, sum.ParseFlags);
				// An empty argument still gets a child, with empty text. Each child is named by
				// its argument: number1 to number3 for SUM, and array, row_num and column_num for
				// INDEX.
				Assert.Equal(new[] { "A1", "", "B2" }, Texts(sum));
				Assert.Equal(new[] { "number1", "number2", "number3" }, sum.Children.Select(c => c.DisplayInfo));
				Assert.Equal(new[] { "array", "row_num", "column_num" }, Parse(host, "=INDEX(A1:B3,2,1)").Children.Select(c => c.DisplayInfo));
				Assert.Empty(Parse(host, "=NOW()").Children);
			}
		}

		[Fact]
		public void RangeOperators_MakeRangeExpressions_AndPlainAreasAreOneReference()
		{
			using (var host = new Host())
			{
				// A colon with a function on one side makes a range expression with both sides as
				// children. A space between areas and a comma inside parentheses split the same
				// way.
				Element range = Parse(host, "=SUM(A1:INDEX(A1:A3,2))").Children[0];
				Assert.True(range.ParseFlags.HasFlag(ParseFlags.RangeExpressionRange));
				Assert.Equal(new[] { "A1", "INDEX(A1:A3,2)" }, Texts(range));
				Assert.Equal(new[] { "A1:B3", "B2:C2" }, Texts(Parse(host, "=SUM(A1:B3 B2:C2)").Children[0]));
				Assert.Equal(new[] { "A1", "B2" }, Texts(Parse(host, "=SUM((A1,B2))").Children[0]));
				foreach (string area in new[] { "A1:B3", "Sheet2!A1:B3", "'My sheet'!A1", "[Book.xlsx]Sheet1!A1", "A:A", "1:1" })
				{
					Element leaf = Parse(host, "=" + area);
					Assert.Empty(leaf.Children);
					Assert.Equal(ParseFlags.Reference, leaf.ParseFlags);
				}
			}
		}

		[Fact]
		public void NamesShowTheirFormula_AndConstantsAreLeaves()
		{
			using (var host = new Host())
			{
				// A defined name gets one child showing its formula. That text is not in the root
				// formula, so its length there is 0, and its ExplicitElement points back to the
				// name.
				Element rate = Parse(host, "=Rate*2").Children[0];
				Assert.Equal(ParseFlags.DefinedName, rate.ParseFlags);
				Assert.Equal("=0.05", rate.Children.Single().DisplayElement);
				Assert.Equal(0, rate.Children[0].LengthInRoot);
				Assert.Same(rate, rate.Children[0].ExplicitElement);
				foreach (string constant in new[] { "{1,2;3,4}", "\"a\"\"b\"", "TRUE", "#N/A", "1.5" })
				{
					Element leaf = Parse(host, "=" + constant);
					Assert.Equal(ParseFlags.Constant, leaf.ParseFlags);
					Assert.Empty(leaf.Children);
				}
				// Text without a leading = is a constant too.
				Assert.Equal(ParseFlags.Constant, Parse(host, "12").ParseFlags);
			}
		}

		[Fact]
		public void Positions_IndexIntoTheRootFormula()
		{
			using (var host = new Host())
			{
				// Spaces are kept, so positions count them: A1 sits at index 7. C3 is reached
				// through the parenthesised product, which is SUM's second child with no extra
				// level for the parentheses.
				const string formula = "= SUM( A1 ,(B2*C3))";
				Element sum = Parse(host, formula);
				Element a1 = sum.Children[0];
				Assert.Equal(formula.IndexOf("A1"), a1.PositionInRoot);
				Assert.Equal(2, a1.LengthInRoot);
				Element c3 = sum.Children[1].Children[1];
				Assert.Equal("C3", formula.Substring(c3.PositionInRoot, c3.LengthInRoot));
			}
		}

		[Fact]
		public void Values_ReduceRangesToOneCellWhereOneValueIsExpected()
		{
			using (var host = new Host())
			{
				// In C2, A1:A3*2 needs one value from the range. The range therefore gets an
				// ImplicitIntersection child at A2, the cell in the formula's row, and shows that
				// cell's value, 2.
				Element root = Explored(host, "C2", "=A1:A3*2");
				Assert.Equal("2", root.Children[0].DisplayValue);
				Element intersection = root.Children[0].Children.Single();
				Assert.True(intersection.ParseFlags.HasFlag(ParseFlags.ImplicitIntersection));
				Assert.Equal("A2", intersection.DisplayLocation);
				Assert.Equal("2", intersection.DisplayValue);

				// SUMPRODUCT takes the whole array, so nothing is reduced: (1+2+3)*2 gives 12, and
				// the range shows {1;2;3} with no child.
				Element array = Explored(host, "C3", "=SUMPRODUCT(A1:A3*2)");
				Assert.Equal("12", array.DisplayValue);
				Assert.Empty(array.Children[0].Children[0].Children);
				Assert.Equal("{1;2;3}", array.Children[0].Children[0].DisplayValue);
			}
		}

		[Fact]
		public void Values_ShowErrorsBold_AndOtherSheetsByName()
		{
			using (var host = new Host())
			{
				// A1/0 gives #DIV/0!, shown bold on the quotient and on the root it reaches.
				// Sheet2!C5 holds =Sheet1!A2*10, so it shows 20, not bold, located with its sheet
				// name.
				Element root = Explored(host, "C4", "=A1/0+Sheet2!C5");
				Assert.Equal("#DIV/0!", root.DisplayValue);
				Assert.True(root.DisplayBold);
				Assert.True(root.Children[0].DisplayBold);
				Assert.False(root.Children[1].DisplayBold);
				Assert.Equal("20", root.Children[1].DisplayValue);
				Assert.Equal("Sheet2!C5", root.Children[1].DisplayLocation);
			}
		}
	
		[Fact]
		public void AnElementThatFailsToEvaluate_ShowsItsError_AndTheRestIsEvaluated()
		{
			using (var host = new Host())
			{
				// The stand-in's calculation engine has no intersection operator: evaluating the cell throws.
				Element root = Explored(host, "D1", "=SUM(A1:A3 A2:C2)");
				// The root shows the exception text, while the range below it is still evaluated.
				Assert.Contains("not implemented", root.DisplayValue);
				Assert.Equal("{1;2;3}", root.Children[0].Children[0].DisplayValue);
			}
		}
	}
}
