namespace Test;

class Program
{
	static void Main(string[] args)
	{
		Console.WriteLine("Sequential Quadratic Optimization (v. 2.1) begins" + Environment.NewLine);
		CreateOutputDirectory();

		// Matrix checks gate the benchmarks; a failure stops the run before any problem is solved.
		if (!Problems.TransposeMatrixTest()) { Console.WriteLine("ERROR: Transposition of matrix is not correct!"); return; }

		if (!Problems.InverseMatrixTest()) { Console.WriteLine("ERROR: Inversion of matrix is not correct!"); return; }

		Problems.Test1();

		Problems.Test2();

		Problems.LinearTracking();

		Problems.SageWhitePage313();

		Problems.SageWhitePage372();

		Problems.VanDerPol();

		Problems.Rayleigh();

		Problems.Jmcs2012();

		Problems.IeeeAutCtrl2000();

		Problems.Bilinear();

		Problems.TwoLinkManipulator();

		Console.WriteLine("Sequential Quadratic Optimization ends" + Environment.NewLine + Environment.NewLine + "Press any key to quit... ");
		Console.ReadKey();
	}

	static void CreateOutputDirectory()
	{
		// Change working directory and its existing files.

		string outputDirPath = Path.GetFileName(Directory.GetCurrentDirectory()).ToLower();

		if (outputDirPath == "debug" || outputDirPath == "release")
		{
			List<string> partsOfOutputPath = Directory.GetCurrentDirectory().Split(':', '\\').ToList();

			// Drops the last two segments: with a working directory like
			// C:\proj\bin\Debug\net6.0 the last name is "net6.0", so this branch runs only when
			// Debug or Release is itself last, e.g. C:\proj\bin\Debug gives C:\proj.
			partsOfOutputPath.RemoveRange(partsOfOutputPath.Count - 2, 2);
			// Split removed the drive colon, and Path.Combine needs "C:\" to root the path.
			partsOfOutputPath[0] += ":\\";

			outputDirPath = Path.Combine(partsOfOutputPath.ToArray());
		}
		else
		{
			outputDirPath = Directory.GetCurrentDirectory();
		}

		outputDirPath = Path.Combine(outputDirPath, "Sequential_Quadratic_Optimization_Results");

		if (Directory.Exists(outputDirPath))
		{
			// Directory.Delete without recursion fails on a non-empty folder, so files go first;
			// any subfolder still makes it throw.
			foreach (string file in Directory.GetFiles(outputDirPath)) File.Delete(file);
			Directory.Delete(outputDirPath);

			Thread.Sleep(1000); // Wait 1 second to ensure removing of folder before its replacement (it is important for subsequent operations).
		}

		Directory.CreateDirectory(outputDirPath);

		// Results are written relative to this folder, so it must be current before any test runs.
		Directory.SetCurrentDirectory(outputDirPath);
	}
}
