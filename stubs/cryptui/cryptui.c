/*
 * Stands in for the Windows certificate dialog of CryptUI.dll (a window of the host): CryptUIDlgViewCertificate
 * reads the CRYPTUI_VIEWCERTIFICATE_STRUCT it is given (the layout WinCertificateViewer.cs declares), writes the
 * dialog's title and flags to standard error, reports that no property was changed and returns TRUE.
 */
#include <stdint.h>
#include <stdio.h>

typedef struct {
    int32_t dwSize;
    void *hwndParent;
    int32_t dwFlags;
    const uint16_t *szTitle;
    void *pCertContext;
    void *rgszPurposes;
    int32_t cPurposes;
    void *pCryptProviderData;
    int32_t fpCryptProviderDataTrustedUsage;
    int32_t idxSigner;
    int32_t idxCert;
    int32_t fCounterSigner;
    int32_t idxCounterSigner;
    int32_t cStores;
    void *rghStores;
    int32_t cPropSheetPages;
    void *rgPropSheetPages;
    int32_t nStartPage;
} CRYPTUI_VIEWCERTIFICATE_STRUCT;

int CryptUIDlgViewCertificate(const CRYPTUI_VIEWCERTIFICATE_STRUCT *info, int32_t *propertiesChanged)
{
    const uint16_t *c;
    fputs("CryptUIDlgViewCertificate: ", stderr);
    /* The title is UTF-16 (LPWStr); written as UTF-8. */
    for (c = info->szTitle; c != NULL && *c; c++) {
        if (*c < 0x80)
            fputc(*c, stderr);
        else if (*c < 0x800)
            fprintf(stderr, "%c%c", 0xC0 | *c >> 6, 0x80 | (*c & 0x3F));
        else
            fprintf(stderr, "%c%c%c", 0xE0 | *c >> 12, 0x80 | (*c >> 6 & 0x3F), 0x80 | (*c & 0x3F));
    }
    fprintf(stderr, " (dwFlags 0x%x)\n", (unsigned)info->dwFlags);
    if (propertiesChanged != NULL)
        *propertiesChanged = 0;
    return 1;
}
