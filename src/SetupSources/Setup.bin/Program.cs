/*
 * Launches msiexec.exe to install, upgrade or pass arguments through to a Windows Installer
 * package, and can instead copy its own folder into a fresh temp folder. With no arguments, it
 * picks the x86 or x64 package by pointer size and reads the product code and versions from
 * setup.ini. It then asks msi.dll whether that product is installed and at what version, and from
 * that chooses a fresh install, a reinstall upgrade or an exit. Any other arguments are forwarded
 * unchanged, and the process returns msiexec's exit code.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using System.Media;

namespace Setup
{
    class Program
    {
        /// <summary>
        /// Returns 0 after the /x extraction, 1 when the user cancels the upgrade or a newer
        /// version is installed, and otherwise whatever msiexec.exe exits with.
        /// </summary>
        static int Main( string[] args )
        {
            // All package and setup.ini paths are resolved against the executable's own folder,
            // not the caller's working directory.
            string currentDir = Path.GetDirectoryName( typeof( Program ).Assembly.Location );

            // The switch must be the only argument and is matched case-insensitively, so "/X"
            // works but "/x foo" is forwarded to msiexec instead.
            if ( args.Length == 1 && args[0].ToLowerInvariant() == "/x" )
            {
                // GetTempFileName creates an empty file with a unique name; deleting it and
                // creating a directory under that name gives a unique empty folder.
                string extractDir = Path.GetTempFileName();
                File.Delete( extractDir );
                Directory.CreateDirectory( extractDir );

                // Only top-level files are copied, not subfolders; File.Copy cannot hit an
                // existing target because the folder was just created.
                foreach ( string file in Directory.GetFiles( currentDir ) )
                {
                    File.Copy( file, Path.Combine( extractDir, Path.GetFileName( file ) ) );
                }

                // The "/n /root," switches open a new Explorer window rooted at the extracted
                // folder; msiexec is never run on this path.
                Process.Start( "explorer.exe", "/n /root,\"" + extractDir + "\"" );
                return 0;


            }


            string commandLineArgs;


            if ( args.Length > 0 )
            {
                // If there are command-line arguments, just pass them 
                // to msiexec.exe.

                StringBuilder argumentBuilder = new StringBuilder();

                for ( int i = 0; i < args.Length; i++ )
                {
                    if ( i > 0 )
                        argumentBuilder.Append( ' ' );

                    // Arguments containing spaces are wrapped in quotes, so ["/i", "C:\My
                    // Setup.msi"] becomes: /i "C:\My Setup.msi".
                    if ( args[i].Contains( ' ' ) )
                    {
                        argumentBuilder.Append( '"' );
                        argumentBuilder.Append( args[i] );
                        argumentBuilder.Append( '"' );
                    }
                    else
                    {
                        argumentBuilder.Append( args[i] );
                    }
                }

                commandLineArgs = argumentBuilder.ToString();
            }
            else
            {
                // If there is no command-line argument, we are running 
                // interactively.


                // Determine the MSI file.
                string msiPath = Path.Combine( currentDir, IntPtr.Size == 4 ? "PostSharp-x86.msi" : "PostSharp-x64.msi" );

                // Determine action.
                string actionSwitch = "/i";



                // Check if a compatible version is installed.
                
                string[] setupIniData =
                    File.ReadAllLines( Path.Combine( currentDir, "setup.ini" ) );
                // setup.ini must have at least three lines: the product code, the version used for
                // comparison, and the version shown to the user.
                string productCode = setupIniData[0];
                Version setupVersion = new Version( setupIniData[1] );
                Version shownSetupVersion = new Version( setupIniData[2] );

                // Only the DEFAULT and LOCAL states count as installed; any other state, including
                // UNKNOWN for a product never installed, leads to a plain /i install.
                INSTALLSTATE installState = MsiQueryProductState( productCode );

                if ( installState == INSTALLSTATE.INSTALLSTATE_DEFAULT ||
                     installState == INSTALLSTATE.INSTALLSTATE_LOCAL )
                {
                    // pcchValue is in/out: it passes the buffer size of 32 characters and receives
                    // the length written.
                    int length = 32;
                    StringBuilder versionString = new StringBuilder( length );
                    int error = MsiGetProductInfoEx(
                        productCode,
                        null,
                        MSIINSTALLCONTEXT.MSIINSTALLCONTEXT_MACHINE,
                        "VersionString",
                        versionString,
                        ref length );

                    // Zero is ERROR_SUCCESS; if the query fails, no version check is made and the
                    // install proceeds with /i.
                    if ( error == 0 )
                    {
                        // Version's constructor throws if the returned string is not a dotted
                        // version.
                        Version installedVersion = new Version( versionString.ToString() );
                        // Set-up the lengths, because VersionString will not reset
                        versionString.Length = 0;
                        error = MsiGetProductInfoEx(
                            productCode,
                            null,
                            MSIINSTALLCONTEXT.MSIINSTALLCONTEXT_MACHINE,
                            "VersionString",
                            versionString,
                            ref length );
                        // The displayed installed version falls back to the comparison version
                        // when the second query fails.
                        Version installedShowVersion = 
                            ( error == 0 ) ?
                            new Version( versionString.ToString() ) :
                            installedVersion;

                        if ( installedVersion < setupVersion )
                        {
                            if ( MessageBox.Show( string.Format(
                                "Do you want to upgrade PostSharp {0} to version {1}?",
                                installedShowVersion,
                                shownSetupVersion),
                                "PostSharp 2.0 Setup Program",
                                MessageBoxButtons.OKCancel,
                                MessageBoxIcon.Question,
                                MessageBoxDefaultButton.Button1 ) != DialogResult.OK )
                                return 1;

                            // The /f repair switch with v, o, m, u and s reinstalls from the new
                            // package, recaches it, replaces older files and rewrites machine and
                            // user registry entries and shortcuts.
                            actionSwitch = "/fvomus";
                        }
                        else if ( installedVersion > setupVersion )
                        {
                            MessageBox.Show( string.Format(
                                "The current setup program is for PostSharp {0}, but the more recent PostSharp {1} is already installed on your machine.",
                                shownSetupVersion,
                                installedShowVersion ),
                                "PostSharp 2.0 Setup Program",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Hand );
                            return 1;
                        }
                    }
                }


                string setupLog = Path.Combine( Path.GetTempPath(), "PostSharp 2.0 Setup.log" );
                // For example: /i "<dir>\PostSharp-x64.msi" /l*v "<temp>\PostSharp 2.0 Setup.log".
                // Here /l*v writes a verbose log of all messages.
                commandLineArgs = string.Format("{2} \"{0}\" /l*v \"{1}\"",
                                                msiPath, setupLog, actionSwitch);
            }

            ProcessStartInfo ps = new ProcessStartInfo();
            ps.FileName = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.System ), "msiexec.exe" );
            ps.Arguments = commandLineArgs;
            // With shell execute off, msiexec.exe is started directly from the System folder path
            // rather than looked up by the shell.
            ps.UseShellExecute = false;
            ps.WorkingDirectory = currentDir;
            Process process = Process.Start( ps );
            // Blocking here lets Main return msiexec's own exit code to its caller.
            process.WaitForExit();
            
            return process.ExitCode;
        }



        #region win32 imports

        /// <summary>
        /// Returns the product's install state for the given product code.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern INSTALLSTATE MsiQueryProductState(
            [MarshalAs( UnmanagedType.LPWStr )] string szProduct );

        /// <summary>
        /// Reads one named product property into lpValue for the given install context; a null user
        /// SID is passed together with the machine context.
        /// </summary>
        [DllImport( "msi.dll", CharSet =  CharSet.Unicode  )]
        static extern Int32 MsiGetProductInfoEx(
            [MarshalAs( UnmanagedType.LPWStr )] string szProductCode,
            [MarshalAs( UnmanagedType.LPWStr )] string szUserSid,
            MSIINSTALLCONTEXT dwContext,
            [MarshalAs( UnmanagedType.LPWStr )] string szProperty,
            [MarshalAs( UnmanagedType.LPWStr )] StringBuilder lpValue,
            ref int pcchValue );


        [DllImport( "msi.dll" )]
        private extern static int MsiOpenPackage(
            [MarshalAs( UnmanagedType.LPWStr )] string szPackagePath,
            out IntPtr hProduct );

        [DllImport( "msi.dll" )]
        private extern static int MsiCloseHandle( IntPtr hAny );

        /// <summary>
        /// Windows Installer state codes; negative values are error or query results rather than
        /// install states.
        /// </summary>
        enum INSTALLSTATE
        {
            INSTALLSTATE_NOTUSED = -7,
            INSTALLSTATE_BADCONFIG = -6,
            INSTALLSTATE_INCOMPLETE = -5,
            INSTALLSTATE_SOURCEABSENT = -4,
            INSTALLSTATE_MOREDATA = -3,
            INSTALLSTATE_INVALIDARG = -2,
            INSTALLSTATE_UNKNOWN = -1,
            INSTALLSTATE_BROKEN = 0,
            INSTALLSTATE_ADVERTISED = 1,
            INSTALLSTATE_REMOVED = 1,
            INSTALLSTATE_ABSENT = 2,
            INSTALLSTATE_LOCAL = 3,
            INSTALLSTATE_SOURCE = 4,
            INSTALLSTATE_DEFAULT = 5
        }

        /// <summary>
        /// Flag values for the install context; the code passes only MACHINE.
        /// </summary>
        enum MSIINSTALLCONTEXT
        {
            MSIINSTALLCONTEXT_FIRSTVISIBLE = 0,
            MSIINSTALLCONTEXT_NONE = 0,
            MSIINSTALLCONTEXT_USERMANAGED = 1,
            MSIINSTALLCONTEXT_USERUNMANAGED = 2,
            MSIINSTALLCONTEXT_MACHINE = 4,
            MSIINSTALLCONTEXT_ALL = 7,
            MSIINSTALLCONTEXT_ALLUSERMANAGED = 8
        }

        #endregion
    }
}
