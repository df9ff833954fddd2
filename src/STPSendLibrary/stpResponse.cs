/*
 * Plain settable data holder pairing an integer status code with log and info message strings.
 */
namespace STPSendLibrary
{
    public class stpResponse
    {
        public int StatusCode { get; set; }
        public string LogMessages { get; set; }

        public string InfoMessages { get; set; }
    }
}
