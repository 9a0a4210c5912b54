using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Lanratra.VPN
{
    /// <summary>
    /// Test helper to verify success dialog functionality
    /// </summary>
    public static class TestHelper
    {
        /// <summary>
        /// Test method to show payment success dialog
        /// </summary>
        public static void TestPaymentSuccessDialog()
        {
            // An exception from any dialog is caught here. The calls after it do not run, and
            // nothing reaches the caller.
            try
            {
                // Test the success dialog
                SuccessDialog.ShowSuccess("Payment completed successfully! Your subscription is now active.");
                
                // Also test with different messages
                SuccessDialog.ShowSuccess("Payment Successful", "Payment successful! Your 6 Months subscription is now active.\nExpires: Dec 15, 2024");
                
                // Test async version
                SuccessDialog.ShowSuccessAsync("Payment Successful", "Your subscription has been activated successfully!");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Simple test that can be called from anywhere
        /// </summary>
        public static string GetTestString()
        {
            // Always returns the same constant text.
            return "Test string";
        }
    }
}
