/*
 * Exception subtype offering only the default and message constructors of Exception.
 */
using System;

namespace PosInterface
{
    class CustomException : Exception
    {
        public CustomException()
            : base()
        {

        }

        public CustomException(string Message)
            : base(Message)
        {

        }

    }
}
