/*
 * Holds a validity flag and a message that starts as "Success".
 */
using Newtonsoft.Json;

namespace Lanratra.VPN.Models
{
    public class ResponseValidation
    {
        public bool IsValid { get; set; }
        public string Message = "Success";
    }
}
