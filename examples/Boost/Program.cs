/*
 * Checks or activates the licence, then renders the clip into the output folder; exits 0 on
 * success, 1 on licence or render failure, 2 on missing arguments.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using FrameLift.Core;
using FrameLift.Licensing;

namespace FrameLift.Examples
{
    /// <summary>Boosts one clip the way FrameLift's Boost does: the licence first, then the engine.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: mono Boost.exe CLIP OUTPUT_FOLDER [LICENSE_KEY]");
                return 2;
            }
            var license = new LicenseClient();
            license.LoadCached();
            if (!license.IsValid)
            {
                var activation = license.ActivateAsync(args.Length > 2 ? args[2] : "").Result;
                if (!activation.Ok)
                {
                    Console.Error.WriteLine(activation.Message);
                    return 1;
                }
            }

            // The token is read through a delegate, so the engine reads it when it is needed,
            // after any activation above.
            var engine = new EngineClient(() => license.Token);
            // The progress value p is a fraction, so 0.42 prints as 42%; Result blocks until
            // rendering ends.
            var result = engine.RenderAsync(args[0], new Dictionary<string, object>(), args[1],
                ev => Console.WriteLine("{0:0}% · {1}", S.D(ev, "p") * 100, S.T(ev, "stage")), CancellationToken.None).Result;
            // Any reply whose type is not result counts as a stop, and its message falls back to a
            // default.
            if (S.T(result, "t") != "result")
            {
                Console.Error.WriteLine(S.T(result, "m", "Stopped."));
                return 1;
            }
            Console.WriteLine(result["final"]);
            return 0;
        }
    }
}
