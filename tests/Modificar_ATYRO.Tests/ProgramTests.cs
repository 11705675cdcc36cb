/*
 * Runs the program's Main through reflection with XDG_DATA_HOME pointed at a scratch profile, then
 * checks the PE header of copied executables or the text appended to errores.log. EjecutarMain
 * returns only log text added during its call, and Es32Bits reads the Requires32Bit flag from the
 * CLI header.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.PortableExecutable;
using System.Windows.Forms;
using Xunit;

namespace ModificarAtyroPara64bits.Tests {
	public class ProgramTests {
		[Fact]
		public void ActualizaCadaCopiaDeAtyroA32Bits() {
			string perfil = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			string apps = Path.Combine(perfil, "AppData\\Local\\Apps");
			string[] copias = { Path.Combine(apps, "1", "atyro.exe"), Path.Combine(apps, "2", "atyro.exe") };
			foreach (string copia in copias) {
				Directory.CreateDirectory(Path.GetDirectoryName(copia));
				// The test assembly serves as a managed executable that starts without the 32-bit
				// flag, as the next assertion checks.
				File.Copy(typeof(ProgramTests).Assembly.Location, copia);
				Assert.False(Es32Bits(copia));
			}
			// Para Windows XP (núcleo 5.x) el programa busca en AppData\Apps
			System.Diagnostics.Process.Start("ln", "-s \"" + apps + "\" \"" + Path.Combine(perfil, "AppData\\Apps") + "\"").WaitForExit();

			// An empty result means Main wrote nothing to errores.log during this run.
			Assert.Equal("", EjecutarMain(Path.Combine(perfil, "AppData\\Local")));
			Assert.All(copias, copia => Assert.True(Es32Bits(copia)));
		}

		[Fact]
		public void RegistraElErrorEnErroresLog() {
			string entrada = EjecutarMain("/sin/barra/invertida");

			// Fecha, tabulador y mensaje de la excepción; luego su traza
			Assert.Matches(@"\d{4}/\d\d/\d\d \d\d:\d\d:\d\d\t\S", entrada);
			Assert.Contains("ModificarAtyroPara64bits.Program.ModificarAtyro", entrada);
		}

		/// <summary>
		/// Ejecuta Main con XDG_DATA_HOME dado, cerrando los mensajes que muestre. Devuelve lo que añadió a errores.log.
		/// </summary>
		static string EjecutarMain(string xdgDataHome) {
			// Read from the current directory before the run so that Substring at the end drops
			// older entries.
			string logAntes = File.Exists("errores.log") ? File.ReadAllText("errores.log") : "";
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdgDataHome);
			// A Windows Forms timer ticks only while messages are pumped, for example while a
			// modal dialog is shown.
			Timer temporizador = new Timer { Interval = 200 };
			temporizador.Tick += (s, e) => {
				// ToArray copies the list first because closing a form removes it from OpenForms.
				foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
					form.Close();
			};
			temporizador.Start();
			try {
				Assembly.Load("Modificar_ATYRO").GetType("ModificarAtyroPara64bits.Program")
					.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			} finally {
				temporizador.Stop();
			}
			return (File.Exists("errores.log") ? File.ReadAllText("errores.log") : "").Substring(logAntes.Length);
		}

		static bool Es32Bits(string archivo) {
			// PEReader takes ownership of the stream and disposes it with itself.
			using (PEReader lector = new PEReader(File.OpenRead(archivo)))
				return (lector.PEHeaders.CorHeader.Flags & CorFlags.Requires32Bit) != 0;
		}
	}
}
