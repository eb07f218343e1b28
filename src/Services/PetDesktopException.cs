/*
 * Exception the services throw with a readable message, optionally wrapping the underlying cause.
 */
using System;

namespace PetDesktop.Services
{
    public class PetDesktopException : Exception
    {
        public PetDesktopException(string message) : base(message)
        {
        }

        public PetDesktopException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
