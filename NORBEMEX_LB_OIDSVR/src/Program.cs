/*
 * Reads a listen URL and a database path from the command line, then builds an
 * IxvoNex.LbStandardOidListener from them and runs it. With fewer than two arguments it prints
 * usage and stops; any exception from creating or running the listener is printed with usage.
 */
using System;

namespace NORBEMEX_LB_OIDSVR {
	class Program {
		private IxvoNex.LbStandardOidListener mServer;
		private string mServiceUrl;
		private string mLocation;
		private Boolean mDebug;

		static void Main(string[] args) {
			Program lProgram = new Program();
			lProgram.program(args);
		}

		private void Copyright() {
			Console.WriteLine("NORBEMEX Pro Standardoid Server. (copyright Sample Software Ltd 2016-2020)");
		}

		private void Usage() {
			Copyright();
			Console.WriteLine("Usage:");
			Console.WriteLine("");
			Console.WriteLine("  NORBEMEX_Pro_OIDServer <Url to Listen> <Path to Database Files>");
			Console.WriteLine("");
			Console.WriteLine("Url examples:");
			Console.WriteLine("http://localhost:61777/my_own_oids (local use only) or");
			Console.WriteLine("http://*:7654/my_oid_service (needs admin rights)");
		}

		private void program(string[] args) {
			if (args.Length < 2) {
				Usage();
				return;
			}

			Copyright();

			mServiceUrl = args[0];
			mLocation = args[1];
			mDebug = false;
			// Any third argument, whatever its value, turns on debug mode, which prints the full
			// exception text instead of only its source and message.
			if (args.Length > 2) {
				mDebug = true;
			}

			try {
				mServer = new IxvoNex.LbStandardOidListener(mServiceUrl, mLocation);
				mServer.RunIt();
			}
			catch (Exception err) {
				Console.WriteLine("");
				if (mDebug) {
					Console.WriteLine(err.ToString());
				}
				else {
					Console.WriteLine(err.Source + ": ");
					Console.WriteLine(err.Message);
				}
				Console.WriteLine("");
				Usage();
				Console.WriteLine("");
				// The program waits for a key only on failure; a normal return from RunIt ends it
				// without pausing.
				Console.WriteLine("Waiting for a key ...");
				Console.ReadKey();
			}
		}
	}
}
