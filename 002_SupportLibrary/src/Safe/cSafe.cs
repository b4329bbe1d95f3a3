using System;

namespace SupportLibrary.Safe
{
    /// <summary>
    /// Support class for safe operations. I/O-type conversions and closed keep existing variables in defined state if
    /// operation failed.
    /// </summary>
    public static class cSafe
    {
        /// <summary>
        /// Safely castthe object to same type T as at the result type.
        /// </summary>
        /// <typeparam name="T">Output result type.</typeparam>
        /// <param name="value">Value to be cast.</param>
        /// <param name="result">Cast result when successful.</param>
        /// <param name="exact_type">When true, only an exact type match succeeds; otherwise a cast and then a
        /// conversion are tried.</param>
        /// <returns>Cast success/failure.</returns>
        public static bool CastTo<T>(object value, ref T result, bool exact_type)
        {
            // result is written only on a successful path; every failure returns false and leaves
            // the caller's variable as it was.
            bool success = true;
            if (value != null)
            {
                // Runtime type must equal T exactly; a derived object or an interface T does not
                // match here, so with exact_type set those fail even when assignable.
                if (value.GetType() == typeof(T))
                {
                    result = (T)value;
                }
                else if (!exact_type)
                {
                    try
                    {
                        // Unboxing needs the exact value type, so a boxed int cast to long throws
                        // here and falls through to ConvertTo; a reference type succeeds when
                        // value derives from or implements T.
                        result = (T)value;
                    }
                    catch
                    {
                        success = false;
                    }

                    // Further check Convert (this part can be extended)
                    if (!success)
                    {
                        // Conversion between boxed primitives lands here, e.g. boxed int 5 to long
                        // gives 5L.
                        success = ConvertTo<T>(value, ref result);
                    }
                }
                else
                {
                    // Exact type was required and the runtime type differs, even if a cast would
                    // have worked.
                    success = false;
                }
            }
            else success = false;

            return success;
        }
        /// <summary>
        /// Safely convert object of convertable types to type T. Always uses Convert::Convert* methods.
        /// </summary>
        /// <typeparam name="T">Result type.</typeparam>
        /// <param name="value">Value to be cast.</param>
        /// <param name="result">Variable receiving result on success.</param>
        /// <returns>Cast success/failure.</returns>
        public static bool ConvertTo<T>(object value, ref T result)
        {
            if (value != null)
            {
                var result_type = typeof(T);
                object result_obj = null;

                // If the type is matched already we cannot do anything. We have to check for type matched before
                // calling this function.
                if (result_type == value.GetType())
                {
                    // Already T: passed on unchanged to the exact-type check below.
                    result_obj = value;
                }
                else
                {
                    try
                    {
                        // Switch on target result type. T is desired result type.
                        // Values out of range of the result type make Convert throw, i.e. 512 put into byte
                        // fails here instead of giving an incorrect representation.
                        if (result_type == typeof(byte))
                        {
                            result_obj = Convert.ToByte(value);
                        }
                        else if (result_type == typeof(ushort))
                        {
                            result_obj = Convert.ToUInt16(value);
                        }
                        else if (result_type == typeof(uint))
                        {
                            result_obj = Convert.ToUInt32(value);
                        }
                        else if (result_type == typeof(ulong))
                        {
                            result_obj = Convert.ToUInt64(value);
                        }
                        else if (result_type == typeof(char))
                        {
                            result_obj = Convert.ToChar(value);
                        }
                        else if (result_type == typeof(short))
                        {
                            result_obj = Convert.ToInt16(value);
                        }
                        else if (result_type == typeof(int))
                        {
                            // Integral targets round fractional numbers to even, so 2.5 becomes 2
                            // and 3.5 becomes 4; strings are parsed with the current culture and
                            // must hold whole numbers.
                            result_obj = Convert.ToInt32(value);
                        }
                        else if (result_type == typeof(long))
                        {
                            result_obj = Convert.ToInt64(value);
                        }
                        else if (result_type == typeof(bool))
                        {
                            // Strings must read true or false, ignoring case; any nonzero number
                            // gives true.
                            result_obj = Convert.ToBoolean(value);
                        }
                        else if (result_type == typeof(float))
                        {
                            result_obj = Convert.ToSingle(value);
                        }
                        else if (result_type == typeof(double))
                        {
                            result_obj = Convert.ToDouble(value);
                        }
                        else
                        {
                            // Other targets go through ChangeType; called directly with a Nullable
                            // T such as int?, this throws and ends as false.
                            result_obj = Convert.ChangeType(value, result_type);
                        }
                    }
                    catch
                    {
                        // Format, overflow and invalid-cast failures all end here and are reported
                        // as false, with result untouched.
                        result_obj = null;
                    }
                }

                if (result_obj != null)
                {
                    // Rechecks with exact_type true, so the converted object must be exactly T,
                    // and this call can never lead back into ConvertTo.
                    return CastTo(result_obj, ref result, true);
                }
            }
            // A null value is a failure, never a conversion to default(T).
            return false;
        }

        #region Comparison
        /// <summary>
        /// Replaces basis_value only when it actually changes and returns whether it did. With
        /// exclude_null_replace true, a null replace_with never clears a set value: true with null
        /// stays true and returns false; with it false, the value becomes null and returns true.
        /// </summary>
        public static bool ReplaceWith(ref bool? basis_value, bool? replace_with, bool exclude_null_replace)
        {
            // If both null, both is default, no change.
            if (basis_value is null && replace_with is null)
            {
                return false;
            }

            // If null override is possible to do, do it.
            if (basis_value != null && replace_with is null)
            {
                // When null replacement is excluded, execution skips the else and reaches the
                // final return false, keeping basis_value.
                if (!exclude_null_replace)
                {
                    basis_value = null;
                    return true;
                }
            }
            // Always assigns if replacer correct.
            else
            {
                // replace_with is always set here, since the both-null case returned above.
                if (basis_value is null && replace_with != null)
                {
                    basis_value = replace_with;
                    return true;
                }
                else
                {
                    // Equal values leave basis_value alone and return false, so the result can
                    // serve as a changed flag.
                    if (basis_value != replace_with)
                    {
                        basis_value = replace_with;
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Same rules as the bool overload.
        /// </summary>
        public static bool ReplaceWith(ref byte? basis_value, byte? replace_with, bool exclude_null_replace)
        {
            // If both null, both is default, no change.
            if (basis_value is null && replace_with is null)
            {
                return false;
            }

            // If null override is possible to do, do it.
            if (basis_value != null && replace_with is null)
            {
                if (!exclude_null_replace)
                {
                    basis_value = null;
                    return true;
                }
            }
            // Always assigns if replacer correct.
            else
            {
                if (basis_value is null && replace_with != null)
                {
                    basis_value = replace_with;
                    return true;
                }
                else
                {
                    // Compared as int?; byte, short and ushort widen to int without loss, so
                    // equality is the same as on the original type.
                    if (((int?)basis_value) != ((int?)replace_with))
                    {
                        basis_value = replace_with;
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Same rules as the bool overload.
        /// </summary>
        public static bool ReplaceWith(ref short? basis_value, short? replace_with, bool exclude_null_replace)
        {
            // If both null, both is default, no change.
            if (basis_value is null && replace_with is null)
            {
                return false;
            }

            // If null override is possible to do, do it.
            if (basis_value != null && replace_with is null)
            {
                if (!exclude_null_replace)
                {
                    basis_value = null;
                    return true;
                }
            }
            // Always assigns if replacer correct.
            else
            {
                if (basis_value is null && replace_with != null)
                {
                    basis_value = replace_with;
                    return true;
                }
                else
                {
                    if (((int?)basis_value) != ((int?)replace_with))
                    {
                        basis_value = replace_with;
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Same rules as the bool overload.
        /// </summary>
        public static bool ReplaceWith(ref int? basis_value, int? replace_with, bool exclude_null_replace)
        {
            // If both null, both is default, no change.
            if (basis_value is null && replace_with is null)
            {
                return false;
            }

            // If null override is possible to do, do it.
            if (basis_value != null && replace_with is null)
            {
                if (!exclude_null_replace)
                {
                    basis_value = null;
                    return true;
                }
            }
            // Always assigns if replacer correct.
            else
            {
                if (basis_value is null && replace_with != null)
                {
                    basis_value = replace_with;
                    return true;
                }
                else
                {
                    if (basis_value != replace_with)
                    {
                        basis_value = replace_with;
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Same rules as the bool overload.
        /// </summary>
        public static bool ReplaceWith(ref long? basis_value, long? replace_with, bool exclude_null_replace)
        {
            // If both null, both is default, no change.
            if (basis_value is null && replace_with is null)
            {
                return false;
            }

            // If null override is possible to do, do it.
            if (basis_value != null && replace_with is null)
            {
                if (!exclude_null_replace)
                {
                    basis_value = null;
                    return true;
                }
            }
            // Always assigns if replacer correct.
            else
            {
                if (basis_value is null && replace_with != null)
                {
                    basis_value = replace_with;
                    return true;
                }
                else
                {
                    if (basis_value != replace_with)
                    {
                        basis_value = replace_with;
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Same rules as the bool overload.
        /// </summary>
        public static bool ReplaceWith(ref ushort? basis_value, ushort? replace_with, bool exclude_null_replace)
        {
            // If both null, both is default, no change.
            if (basis_value is null && replace_with is null)
            {
                return false;
            }

            // If null override is possible to do, do it.
            if (basis_value != null && replace_with is null)
            {
                if (!exclude_null_replace)
                {
                    basis_value = null;
                    return true;
                }
            }
            // Always assigns if replacer correct.
            else
            {
                if (basis_value is null && replace_with != null)
                {
                    basis_value = replace_with;
                    return true;
                }
                else
                {
                    if (((int?)basis_value) != ((int?)replace_with))
                    {
                        basis_value = replace_with;
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Same rules as the bool overload.
        /// </summary>
        public static bool ReplaceWith(ref uint? basis_value, uint? replace_with, bool exclude_null_replace)
        {
            // If both null, both is default, no change.
            if (basis_value is null && replace_with is null)
            {
                return false;
            }

            // If null override is possible to do, do it.
            if (basis_value != null && replace_with is null)
            {
                if (!exclude_null_replace)
                {
                    basis_value = null;
                    return true;
                }
            }
            // Always assigns if replacer correct.
            else
            {
                if (basis_value is null && replace_with != null)
                {
                    basis_value = replace_with;
                    return true;
                }
                else
                {
                    if (basis_value != replace_with)
                    {
                        basis_value = replace_with;
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Same rules as the bool overload.
        /// </summary>
        public static bool ReplaceWith(ref ulong? basis_value, ulong? replace_with, bool exclude_null_replace)
        {
            // If both null, both is default, no change.
            if (basis_value is null && replace_with is null)
            {
                return false;
            }

            // If null override is possible to do, do it.
            if (basis_value != null && replace_with is null)
            {
                if (!exclude_null_replace)
                {
                    basis_value = null;
                    return true;
                }
            }
            // Always assigns if replacer correct.
            else
            {
                if (basis_value is null && replace_with != null)
                {
                    basis_value = replace_with;
                    return true;
                }
                else
                {
                    if (basis_value != replace_with)
                    {
                        basis_value = replace_with;
                        return true;
                    }
                }
            }

            return false;
        }
        #endregion
    }
}
