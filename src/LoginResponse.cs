/*
 * Holds a success flag alongside a VendCode and VendName.
 */
namespace RallaVik
{
    public class LoginResponse
    {
        public bool Success { get; set; }

        public int VendCode { get; set; }

        /// <summary>
        /// Starts empty rather than null when never assigned.
        /// </summary>
        public string VendName { get; set; } = string.Empty;
    }
}
