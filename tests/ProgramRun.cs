using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using iTextSharp.text.pdf;

namespace PDFWriter.Tests
{
	/// <summary>
	/// Starts the built PdfCompiler as a user does, in a folder holding a copy of example/.
	/// </summary>
	public static class ProgramRun
	{
		public static string CopyExample() {
			string dir = AppContext.BaseDirectory;
			while (!Directory.Exists(Path.Combine(dir, "example"))) {
				dir = Path.GetDirectoryName(dir);
			}
			string copy = Directory.CreateTempSubdirectory("pdfcompiler").FullName;
			foreach (string file in Directory.GetFiles(Path.Combine(dir, "example"))) {
				File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
			}
			return copy;
		}

		public static string Run(string folder, out int exitCode, params string[] args) {
			ProcessStartInfo start = new ProcessStartInfo("dotnet");
			start.WorkingDirectory = folder;
			start.RedirectStandardOutput = true;
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PdfCompiler.dll"));
			foreach (string arg in args) {
				start.ArgumentList.Add(arg);
			}
			using (Process process = Process.Start(start)) {
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				exitCode = process.ExitCode;
				return output;
			}
		}

		/// <summary>
		/// The page's content stream as text: every string the page shows stands in it as "(text)Tj".
		/// </summary>
		public static string PageText(PdfReader reader, int page) {
			return Encoding.Latin1.GetString(reader.GetPageContent(page));
		}
	}

	/// <summary>
	/// One run of the program on example/ with the default page size, shared by the job tests.
	/// </summary>
	public class ExampleRun {
		public readonly string Folder = ProgramRun.CopyExample();
		public readonly string Output;
		public readonly int ExitCode;
		public readonly PdfReader Reader;

		public ExampleRun() {
			Output = ProgramRun.Run(Folder, out ExitCode, "contents.xml", "out.pdf");
			Reader = new PdfReader(Path.Combine(Folder, "out.pdf"));
		}
	}
}
