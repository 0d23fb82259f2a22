/*
 * Checks that the unhandled-exception handler writes the exception's message, a blank line and
 * then its stack trace to LastCLRFailureStack.log in the working directory.
 */
using System;
using System.IO;
using Xunit;

namespace Managed.Tests
{
    public class CESXiUtilsTests
    {
        [Fact]
        public void UnhandledExceptionsHandlerWritesMessageAndStackTrace()
        {
            Exception caught = null;
            // The exception is thrown and caught so that it carries a stack trace; an exception
            // that is only constructed has a null StackTrace.
            try
            {
                throw new InvalidOperationException("host went away");
            }
            catch (Exception ex)
            {
                caught = ex;
            }
            CESXiUtils.UnhandledExceptionsHandler(null, new UnhandledExceptionEventArgs(caught, true));

            string log = File.ReadAllText("LastCLRFailureStack.log");
            File.Delete("LastCLRFailureStack.log");
            Assert.StartsWith("host went away\r\n\r\n", log);
            Assert.Contains(caught.StackTrace, log);
        }
    }
}
