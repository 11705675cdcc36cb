// Sustituto de corflags.exe del SDK de Windows: sólo hace "corflags.exe <archivo> /32BIT+".
using System;
using Mono.Cecil;

namespace SustitutoCorflags {
	static class Program {
		/// <summary>
		/// Marca el ensamblado args[0] como de 32 bits; devuelve 0 si lo consigue.
		/// </summary>
		static int Main(string[] args) {
			try {
				using (ModuleDefinition modulo = ModuleDefinition.ReadModule(args[0], new ReaderParameters { ReadWrite = true })) {
					// Only args[0] is read; any switch, even /32BIT-, still sets the flag, unlike
					// corflags.
					modulo.Attributes |= ModuleAttributes.Required32Bit;
					modulo.Write();
				}
				return 0;
			} catch (Exception ex) {
				Console.Error.WriteLine(ex.Message);
				return 1;
			}
		}
	}
}
