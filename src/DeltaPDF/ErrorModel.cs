/*
 * Carries an error's short description and optional details; FullErrorMessage joins them with a
 * line break, or gives only the description when the details are blank. The nested exception
 * carries such a model when thrown.
 */
using System;

namespace PridaLor.DeltaPDF
{
    public class ErrorModel
    {
        public string Description { get; set; }
        public string Details { get; set; }

        public string FullErrorMessage
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Details))
                    return Description;
                else
                    return Description + "\r\n" + Details;
            }
        }

        public class ErrorModelCustomException : Exception
        {
            public ErrorModel Error { get; set; }

            public ErrorModelCustomException(ErrorModel error)
            {
                this.Error = error;
            }
        }
    }
}
