/*
 * Signs in with the user name and password given on the command line, then watches a touch-key
 * reader and programs each touched key that the server holds a programming request for. The
 * program writes a new ProgID with the requested licence and registration, marks the request
 * complete and logs it. ApiHelper.CurrentUser is static state: it is set only when Login gives a
 * token that CheckLogin confirms, and the KeyTouched handler later reads its Token. Exit codes are
 * 2 for wrong usage, 1 for a failed sign-in and 0 after standard input ends.
 */
using System;
using System.Net;
using Newtonsoft.Json.Linq;
using TalneLor;
using TouchKey;

namespace KeyProgrammer
{
    /// <summary>
    /// Example key programmer: signs in, then programs each touched key that has a pending request.
    /// Usage: KeyProgrammer userName password
    /// </summary>
    public static class Program
    {
        const double SoftwareVersion = 1.0;

        public static int Main(string[] args)
        {
            // Wrong usage returns 2, so callers can tell it apart from a failed sign-in, which
            // returns 1.
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: KeyProgrammer userName password");
                return 2;
            }
            var api = new ApiHelper();
            try
            {
                string token = api.Login(args[0], args[1]);
                // Login can give null instead of throwing (the tests expect this for the visitor
                // account), so the token is checked before CheckLogin is called.
                if (token != null && api.CheckLogin(token, args[0]))
                {
                    ApiHelper.CurrentUser = new User(token, args[0]);
                }
            }
            catch (WebException ex)
            {
                Console.WriteLine("Server refused: " + ex.Message);
            }
            // A null token, a failed CheckLogin and a caught WebException all skip the assignment,
            // so this one check covers every failed sign-in.
            if (ApiHelper.CurrentUser == null)
            {
                Console.WriteLine("Sign-in failed");
                return 1;
            }
            Console.WriteLine("Signed in as " + ApiHelper.CurrentUser.UserName);

            var handler = new TouchKeyHandler();
            handler.DeviceReady += (sender, e) => Console.WriteLine("Reader ready");
            handler.KeyRemoved += (sender, e) => Console.WriteLine("Key removed");
            // Runs once for each touch; a later touch of the same key is a new request, so a key
            // with no pending request just gets a message.
            handler.KeyTouched += (sender, e) =>
            {
                Key key = e.Key;
                string token = ApiHelper.CurrentUser.Token;
                Console.WriteLine($"Key touched: {key.KeyID} ProgID '{key.ProgID}' licence '{key.LicenceCode}' registration '{key.Registration}'");
                try
                {
                    // A null result means the server holds no pending request for this key, as on
                    // a second touch after programming.
                    JObject request = api.CheckProgramming(token, key.KeyID);
                    if (request == null)
                    {
                        Console.WriteLine("No programming request for " + key.KeyID);
                        return;
                    }
                    string licenceCode = (string)request["LicenceCode"];
                    string registration = (string)request["Registration"];
                    // The sequential number is fetched for the key ID and software version without
                    // the user token; GenerateProgID turns it into the ProgID written to the key
                    // (the tests expect GenerateProgID("1234") to read back as 0004D20004D24).
                    string seqNumber = api.GetKeySequentialNumber(key.KeyID, SoftwareVersion);
                    string progID = TouchKeyHandler.GenerateProgID(seqNumber);
                    Console.WriteLine($"Sequential number {seqNumber}, ProgID {progID}");
                    bool programmed = handler.ProgramKey(progID, licenceCode, registration);
                    Console.WriteLine("Programmed: " + programmed);
                    // The request is completed and logged only after a successful write, so a
                    // failed write leaves it pending for the next touch.
                    if (programmed)
                    {
                        api.SetProgrammingComplete(token, key.KeyID);
                        api.AddKeyProgrammingLog(token, key.KeyID, SoftwareVersion, licenceCode, registration);
                        Console.WriteLine("Programming complete and logged");
                    }
                }
                catch (WebException ex)
                {
                    // A server refusal ends only this touch; the handler stays attached for later
                    // touches.
                    Console.WriteLine("Server refused: " + ex.Message);
                }
            };
            handler.Setup();

            // Blocks until a line or the end of standard input; the example test closes standard
            // input to end the program with code 0.
            Console.ReadLine();
            handler.Dispose();
            return 0;
        }
    }
}
