/*
 * Sends one test email from the command line, using its three arguments as recipient, subject and
 * body, and exits with the send result.
 */
using DiskFerretCore;

namespace EmailTest {
    class Program {
        /// <summary>
        /// Syntax: EmailTest to subject body
        /// </summary>
        static int Main (string[] args) {
            if (args.Length!=3){
                Log.Error("Syntax is: EmailTest to subject body");
                return 1;
            }
            Email email=new Email();
            int result=email.Send (args[0],args[1],args[2]);
            if (result==0)
            {
                Log.Info("Test email successfully sent.");
            }
            // Any nonzero result from Send becomes the exit code unchanged, without a log message.
            return result;
        }
    }
}
