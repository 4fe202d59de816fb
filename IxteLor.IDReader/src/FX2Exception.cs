/*
 * Base exception for the FX2 errors; the nested command and response errors in FX2IOPManager
 * derive from it.
 */
using System;

namespace IxteLor.IDReader
{
    public class FX2Exception : Exception
    {
        public FX2Exception()
            : base()
        {
        }
    }
}
