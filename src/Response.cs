/*
 * Reply fields shared by the bank calls; callers treat code "000" as success.
 */
namespace Resto.Front.Api.FenleTia
{
    public class Response
    {
        public string code { get; set; }
        public string message { get; set; }
        public string transactionId { get; set; }
        public string status { get; set; }
    }
}
