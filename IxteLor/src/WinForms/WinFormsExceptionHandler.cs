/*
 * Signature for a handler that takes an exception and the type to log it under.
 */
using System;

namespace IxteLor.WinForms
{
    public delegate void WinFormsExceptionHandler(Exception exception, Type loggerType);
}
