/*
 * Replaces the PKCS#11 wrapper library's constants (namespace pkcsharp11.Wrapper): the PKCS#11 names
 * and values that the manager uses.
 */
namespace pkcsharp11.Wrapper
{
    public enum CKR : ulong
    {
        CKR_OK = 0x00,
        CKR_GENERAL_ERROR = 0x05,
        CKR_ATTRIBUTE_READ_ONLY = 0x10,
        CKR_FUNCTION_CANCELED = 0x50,
        CKR_PIN_INCORRECT = 0xA0,
        CKR_PIN_INVALID = 0xA1,
        CKR_TOKEN_NOT_RECOGNIZED = 0xE1,
        CKR_USER_ALREADY_LOGGED_IN = 0x100,
        CKR_USER_NOT_LOGGED_IN = 0x101
    }

    public enum CKO : ulong
    {
        CKO_DATA = 0x00,
        CKO_CERTIFICATE = 0x01,
        CKO_PRIVATE_KEY = 0x03
    }

    public enum CKA : ulong
    {
        CKA_CLASS = 0x00,
        CKA_TOKEN = 0x01,
        CKA_PRIVATE = 0x02,
        CKA_LABEL = 0x03,
        CKA_APPLICATION = 0x10,
        CKA_VALUE = 0x11
    }

    public enum CKS : ulong
    {
        CKS_RO_PUBLIC_SESSION = 0,
        CKS_RO_USER_FUNCTIONS = 1,
        CKS_RW_PUBLIC_SESSION = 2,
        CKS_RW_USER_FUNCTIONS = 3,
        CKS_RW_SO_FUNCTIONS = 4
    }

    public enum UserType : ulong
    {
        CKU_SO = 0,
        CKU_USER = 1,
        CKU_CONTEXT_SPECIFIC = 2
    }
}
