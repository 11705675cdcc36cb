using System;
using System.IO;
using System.Windows.Forms;


namespace ModificarAtyroPara64bits {
	static class Program {
		/// Archivo para log de errores
		const string archivoLog = "errores.log";


		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() {
			System.Windows.Forms.Application.EnableVisualStyles();
			System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
			System.Diagnostics.Debug.Listeners.Add(new System.Diagnostics.TextWriterTraceListener(Console.Out));

			try {
				ModificarAtyro();
			} catch (Exception ex) {
				ManejarError("Se ha producido un error.", "Actualización de ATYRO para ser ejecutado en Windows XP/Vista 64 bits", ex, true);
			}
		}

		/// <summary>
		/// Modifica la instalación de ATYRO
		/// </summary>
		private static void ModificarAtyro() {
			String localApplicationDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			// The parent of the local application data folder is the base for Apps. On XP it is
			// "Local Settings", giving "...\Local Settings\Apps". On later versions it is
			// "AppData", giving "...\AppData\Local\Apps".
			int indexSlash = localApplicationDataPath.LastIndexOf("\\");
			String appsPath;
			// Código de Win XP, Win2003
			if (Environment.OSVersion.Version.ToString()[0] == '5') {
				appsPath = localApplicationDataPath.Substring(0, indexSlash) + "\\Apps";
			} else {
				appsPath = localApplicationDataPath.Substring(0, indexSlash) + "\\Local\\Apps";
			}
			//Empezamos a buscar ATYRO en AppData\Local\Apps
			String[] atyroPaths = BuscarArchivos(appsPath, "atyro.exe");

			// Reconfigurar cada archivo
			int nOK = 0;
			for (int i = 0; i < atyroPaths.Length; i++) {
				// The path is quoted so folders with spaces reach corflags as one argument.
				// /32BIT+ marks the executable to run as a 32-bit process.
				System.Diagnostics.Process psCorflags = System.Diagnostics.Process.Start("corflags.exe", "\"" + atyroPaths[i] + "\" /32BIT+");
				// Process.Start can return null; that copy then counts as not updated.
				if (psCorflags != null) {
					psCorflags.WaitForExit();
					if (psCorflags.ExitCode == 0) {
						nOK++;
					}
				}
			}

			// Empty is tested after the loop, which does nothing when no copy was found.
			if (atyroPaths.Length == 0) {
				MessageBox.Show("No se ha encontrado una instalación de ATYRO.", "Actualización de ATYRO para ser ejecutado en Windows XP/Vista 64 bits", MessageBoxButtons.OK, MessageBoxIcon.Error);
			} else if (nOK == atyroPaths.Length) {
				MessageBox.Show("Ha actualizado ATYRO con éxito.", "Actualización de ATYRO para ser ejecutado en Windows XP/Vista 64 bits", MessageBoxButtons.OK, MessageBoxIcon.Information);
			} else if (nOK > 0) {
				MessageBox.Show("Se ha encontrado más de una copia de instalación de ATYRO; ejecútelo y compruebe si funciona correctamente.", "Actualización de ATYRO para ser ejecutado en Windows XP/Vista 64 bits", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			} else {
				MessageBox.Show("Error al intentar actualizar la instalación de ATYRO.", "Actualización de ATYRO para ser ejecutado en Windows XP/Vista 64 bits", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Busca recursivamente un patrón de archivos en un directorio.
		/// </summary>
		/// <param name="path">Ruta donde se realiza la búsqueda</param>
		/// <param name="pattern">Patrón según el cual buscar archivos en la ruta especificada, incluyendo subdirectorios</param>
		/// <returns>Array de strings con el resultado de la búsqueda</returns>
		private static String[] BuscarArchivos(String path, String pattern) {
			if (!System.IO.Directory.Exists(path)) {
				return new String[0];
			}
			// Every subfolder is searched. An unreadable folder throws, and Main reports it.
			return System.IO.Directory.GetFiles(path, pattern, SearchOption.AllDirectories);
		}

		/// <summary>
		/// Maneja un error de la aplicación, hace log y muestra un mensaje de error al usuario
		/// </summary>
		/// <param name="msgError">Mensaje de error que se muestra al usuario</param>
		/// <param name="exErr">Excepción</param>
		/// <param name="log">Indica si hacer Log o no (false la primera vez, ya que si falla Log no se mostraria el error).</param>
		private static void ManejarError(String msgError, String msgTitulo, Exception exErr, bool log) {
			if (log)
				LogError(exErr);
			MessageBox.Show(msgError, msgTitulo, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		/// <summary>
		/// Guarda el Log de un error
		/// </summary>
		/// <param name="exErr">Excepción</param>
		private static void LogError(Exception exErr) {
			StreamWriter swrLog = null;
			try {
				// The relative path resolves against the working directory. The second argument
				// appends instead of overwriting.
				swrLog = new StreamWriter(archivoLog, true);
				swrLog.WriteLine();
				swrLog.Write(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
				if (exErr != null) {
					swrLog.WriteLine("\t" + exErr.Message);
					swrLog.WriteLine(exErr.StackTrace);
				} else {
					swrLog.WriteLine("[excepción nula]");
				}
				swrLog.WriteLine();
				swrLog.Close();

			} catch (Exception) {
				if (swrLog != null) {
					swrLog.Close();
					// It is set to null so the finally block does not close it again.
					swrLog = null;
				}
				MessageBox.Show("No se pudo guardar el mensaje de error en el archivo \"errores.log\"", "Log de errores", MessageBoxButtons.OK, MessageBoxIcon.Error);
			} finally {
				if (swrLog != null) {
					swrLog.Close();
					swrLog = null;
				}
			}
		}
	}
}
