/*
 * Reads a text file in full and echoes each line to the console with a prefix, then prints a
 * success message; any exception, such as a missing file, is printed and rethrown unchanged.
 */
using System;
using System.IO;

namespace VelraNor
{
    public class UserIntegrationScript
    {
        public void IntegrateUserFile(string userFilePath)
        {
            try
            {
                var userLines = File.ReadAllLines(userFilePath);
                foreach (var line in userLines)
                {
                    Console.WriteLine("Processing user data: " + line);
                }
                Console.WriteLine("User file integrated successfully.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error integrating user file: {ex.Message}");
                throw;
            }
        }
    }
}
