/*
 * Launches the NUnit GUI on this test assembly and starts its tests immediately.
 */
using System;
using System.Reflection;

namespace monengine4net.UnitTests
{
	public class TestRunner
	{
		[STAThread]
		public static void Main(string[] args)
		{
			NUnit.Gui.AppEntry.Main(new string[]{ Assembly.GetExecutingAssembly().Location, "-run"});
		}
	}
}
