/*
 * Runs DatabaseAdapter's debug writers while a TextWriterTraceListener collects their text, then
 * checks the layout of DebugTable's output and which statements test writes out of a script.
 */
using System.Data;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DatabaseAdapterTests
{
	//--- DatabaseAdapter.DebugTable and DatabaseAdapter.test write through System.Diagnostics.Debug (Debug build)
	public class DebugOutputTests
	{
		/// <summary>
		/// Removal sits in finally so a throwing action never leaves the listener in the
		/// process-wide Trace.Listeners collection, where it would catch other tests' output; the
		/// flush after it pushes buffered text into the writer before it is read.
		/// </summary>
		static string Capture(System.Action action)
		{
			StringWriter writer = new StringWriter();
			TextWriterTraceListener listener = new TextWriterTraceListener(writer);
			Trace.Listeners.Add(listener);
			try
			{
				action();
			}
			finally
			{
				Trace.Listeners.Remove(listener);
			}
			listener.Flush();
			return writer.ToString();
		}

		[Fact]
		public void DebugTableWritesHeaderSeparatorAndRows()
		{
			DataTable table = new DataTable();
			table.Columns.Add("name");
			table.Columns.Add("note");
			table.Rows.Add("ann", "a note that is far longer than twenty characters");

			string text = Capture(() => DatabaseAdapter.DatabaseAdapter.DebugTable(table));
			int header = text.IndexOf("name"), separator = text.IndexOf("---"), row = text.IndexOf("ann");
			Assert.True(header >= 0 && header < separator && separator < row, text);
			// Seventeen characters of the note plus three dots make 20.
			Assert.Contains("a note that is fa...", text);
			Assert.DoesNotContain("longer", text);
		}

		[Fact]
		public void TestWritesEachStatement()
		{
			// Checks that the semicolon inside the quoted 'a;b' does not cut the insert apart, and
			// that begin is left out.
			string text = Capture(() => new DatabaseAdapter.DatabaseAdapter().test("begin;insert into t values ('a;b');update t set a = 1;commit;"));
			Assert.Contains("insert into t values ('a;b')", text);
			Assert.Contains("update t set a = 1", text);
			Assert.DoesNotContain("begin", text);
		}
	}
}
