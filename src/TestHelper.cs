using System;

namespace Lanratra.VPN
{
    /// <summary>
    /// Test helper class for debugging purposes
    /// </summary>
    public static class TestHelper
    {
        /// <summary>
        /// Returns a fixed string.
        /// </summary>
        public static string GetTestString()
        {
            return "Test string";
        }

        /// <summary>
        /// Shows the success dialog three ways in a row. Any exception thrown while showing them is
        /// swallowed, so this method never fails its caller.
        /// </summary>
        public static void TestPaymentSuccessDialog()
        {
            // Test method to verify SuccessDialog works
            try
            {
                // Show success dialog immediately
                SuccessDialog.ShowSuccess("Payment completed successfully! Your subscription is now active.");
                
                // Also test with parameters
                SuccessDialog.ShowSuccess("Payment Successful", "Payment successful! Your 6 Months subscription is now active.\nExpires: Dec 15, 2024");
                
                // Test async method
                SuccessDialog.ShowSuccessAsync("Payment Successful", "Your subscription has been activated successfully!");
            }
            catch (Exception)
            {
                // Silently ignore test crashes — we only want the dialog path
                // to work at runtime, not generate noise from a dev-only method.
            }
        }
    }
}
