/*
 * Turns a nullable operation result into the decimal string of its underlying integer value, or
 * returns null when no value is present.
 */
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Sdk.Mappers
{
    public static class EnumMapper
    {
        public static string? ToSafeCmcString(this OperationResult? operationResult)
        {
            if (operationResult == null || !operationResult.HasValue)
            {
                return null;
            }

            return ((int) operationResult).ToString();
        }
    }
}
