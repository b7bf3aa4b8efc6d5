/*
 * Rational holds an unsigned numerator and denominator read as two 32-bit values;
 * InvalidFileContentException marks file content that cannot be decoded.
 */
using System;
using System.Windows.Forms;

namespace FocusPockus
{
 #region General
  struct Rational
  {
   internal uint uiNumerator;   // Unsigned Word
   internal uint uiDenominator; // Unsigned Word

   internal double GetDecDouble()
   {
    return (double)uiNumerator/uiDenominator;
   }
   internal decimal GetDecimal()
   {
    return new Decimal((double)uiNumerator/uiDenominator);
   }
  };

  class InvalidFileContentException : Exception
  {
   internal InvalidFileContentException(string strText) : base(strText)
   {
   }
  }

 #endregion General
}
