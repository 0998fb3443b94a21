/*
 * Stands in for the card's PKCS#11 module "asepkcs.dll" (the card, its reader and the fingerprint reader are
 * devices). It loads SoftHSM2, which holds the card's token, and hands out a copy of its function list in which
 * only the calls below are its own: everything else goes to SoftHSM2 unchanged. The card's slot is the one whose
 * token is initialized. Its state is three files beside the softhsm2.conf that SOFTHSM2_CONF names, read on each
 * of those calls:
 *   fuera         the card is out: its slot is listed without a token, and its sessions are closed
 *   desconectado  the reader is unplugged: its slot is left out of every slot list
 *   huella        the PIN that the holder's enrolled finger unlocks: C_Login(CKU_USER) with an empty PIN logs in
 *                 with it, or answers CKR_PIN_INCORRECT when the file is missing; a successful C_SetPIN writes
 *                 the new PIN into it when it is there
 * C_WaitForSlotEvent with CKF_DONT_BLOCK reports the card's slot once after each change of fuera or desconectado.
 */
#include <dlfcn.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <p11-kit/pkcs11.h>

#define SOFTHSM "/usr/lib/softhsm/libsofthsm2.so"
#define OUT 1
#define UNPLUGGED 2

static CK_FUNCTION_LIST_PTR hsm;
static CK_FUNCTION_LIST list;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int seen = -1;   /* OUT | UNPLUGGED as last read; -1 before the first read */
static int event;       /* a change that C_WaitForSlotEvent has not reported yet */

static void path(char *out, size_t size, const char *name)
{
    const char *conf = getenv("SOFTHSM2_CONF");
    const char *slash = conf ? strrchr(conf, '/') : NULL;
    snprintf(out, size, "%.*s/%s", slash ? (int)(slash - conf) : 1, slash ? conf : ".", name);
}

static int exists(const char *name)
{
    char file[4096];
    path(file, sizeof file, name);
    return access(file, F_OK) == 0;
}

static int is_card(CK_SLOT_ID slot)
{
    CK_TOKEN_INFO info;
    return hsm->C_GetTokenInfo(slot, &info) == CKR_OK && (info.flags & CKF_TOKEN_INITIALIZED);
}

/* The card's slot, or -1 when SoftHSM2 has none. */
static CK_SLOT_ID card_slot(void)
{
    CK_SLOT_ID all[64];
    CK_ULONG n = 64, i;
    if (hsm->C_GetSlotList(CK_FALSE, all, &n) == CKR_OK)
        for (i = 0; i < n; i++)
            if (is_card(all[i]))
                return all[i];
    return (CK_SLOT_ID)-1;
}

/* Reads the state files; a change waits for C_WaitForSlotEvent, and a card that leaves loses its sessions. */
static int state(void)
{
    int now = exists("fuera") * OUT | exists("desconectado") * UNPLUGGED;
    pthread_mutex_lock(&lock);
    if (seen >= 0 && now != seen) {
        event = 1;
        if (now && !seen)
            hsm->C_CloseAllSessions(card_slot());
    }
    seen = now;
    pthread_mutex_unlock(&lock);
    return now;
}

/* What a call on the slot answers while the card is out or its reader unplugged, else CKR_OK. */
static CK_RV absent(CK_SLOT_ID slot)
{
    int now = state();
    if (!now || !is_card(slot))
        return CKR_OK;
    return now & UNPLUGGED ? CKR_SLOT_ID_INVALID : CKR_TOKEN_NOT_PRESENT;
}

static CK_RV GetSlotList(CK_BBOOL present, CK_SLOT_ID_PTR out, CK_ULONG_PTR count)
{
    CK_SLOT_ID all[64];
    CK_ULONG n = 64, kept = 0, room, i;
    int now = state();
    CK_RV rv = count ? hsm->C_GetSlotList(present, all, &n) : CKR_ARGUMENTS_BAD;
    if (rv != CKR_OK)
        return rv;
    for (i = 0; i < n; i++)
        if (!((now & UNPLUGGED || (present && now)) && is_card(all[i])))
            all[kept++] = all[i];
    room = *count;
    *count = kept;
    if (out == NULL)
        return CKR_OK;
    if (room < kept)
        return CKR_BUFFER_TOO_SMALL;
    memcpy(out, all, kept * sizeof *all);
    return CKR_OK;
}

static CK_RV GetSlotInfo(CK_SLOT_ID slot, CK_SLOT_INFO_PTR info)
{
    CK_RV why = absent(slot);
    CK_RV rv = why == CKR_SLOT_ID_INVALID ? why : hsm->C_GetSlotInfo(slot, info);
    if (rv == CKR_OK && why == CKR_TOKEN_NOT_PRESENT)
        info->flags &= ~CKF_TOKEN_PRESENT;
    return rv;
}

/* The card's reader reads the finger: its token has a protected authentication path. */
static CK_RV GetTokenInfo(CK_SLOT_ID slot, CK_TOKEN_INFO_PTR info)
{
    CK_RV rv = absent(slot);
    if (rv == CKR_OK && (rv = hsm->C_GetTokenInfo(slot, info)) == CKR_OK && (info->flags & CKF_TOKEN_INITIALIZED))
        info->flags |= CKF_PROTECTED_AUTHENTICATION_PATH;
    return rv;
}

static CK_RV OpenSession(CK_SLOT_ID slot, CK_FLAGS flags, CK_VOID_PTR app, CK_NOTIFY notify, CK_SESSION_HANDLE_PTR session)
{
    CK_RV why = absent(slot);
    return why != CKR_OK ? why : hsm->C_OpenSession(slot, flags, app, notify, session);
}

static CK_RV Login(CK_SESSION_HANDLE session, CK_USER_TYPE user, CK_UTF8CHAR_PTR pin, CK_ULONG len)
{
    char finger[256], file[4096];
    FILE *f;
    state();
    if (user == CKU_USER && len == 0) {
        path(file, sizeof file, "huella");
        if ((f = fopen(file, "r")) == NULL)
            return CKR_PIN_INCORRECT;
        if (fgets(finger, sizeof finger, f) == NULL)
            finger[0] = 0;
        fclose(f);
        finger[strcspn(finger, "\r\n")] = 0;
        pin = (CK_UTF8CHAR_PTR)finger;
        len = strlen(finger);
    }
    return hsm->C_Login(session, user, pin, len);
}

static CK_RV SetPIN(CK_SESSION_HANDLE session, CK_UTF8CHAR_PTR old, CK_ULONG oldLen, CK_UTF8CHAR_PTR pin, CK_ULONG len)
{
    char file[4096];
    FILE *f;
    CK_RV rv = hsm->C_SetPIN(session, old, oldLen, pin, len);
    path(file, sizeof file, "huella");
    if (rv == CKR_OK && access(file, F_OK) == 0 && (f = fopen(file, "w")) != NULL) {
        fwrite(pin, 1, len, f);
        fclose(f);
    }
    return rv;
}

static CK_RV WaitForSlotEvent(CK_FLAGS flags, CK_SLOT_ID_PTR slot, CK_VOID_PTR reserved)
{
    int pending;
    if (!(flags & CKF_DONT_BLOCK))
        return hsm->C_WaitForSlotEvent(flags, slot, reserved);
    state();
    pthread_mutex_lock(&lock);
    pending = event;
    event = 0;
    pthread_mutex_unlock(&lock);
    if (!pending)
        return CKR_NO_EVENT;
    *slot = card_slot();
    return CKR_OK;
}

CK_RV C_GetFunctionList(CK_FUNCTION_LIST_PTR_PTR out)
{
    void *lib;
    CK_C_GetFunctionList get;
    if (out == NULL)
        return CKR_ARGUMENTS_BAD;
    if (hsm == NULL) {
        lib = dlopen(SOFTHSM, RTLD_NOW | RTLD_LOCAL);
        get = lib ? (CK_C_GetFunctionList)dlsym(lib, "C_GetFunctionList") : NULL;
        if (get == NULL || get(&hsm) != CKR_OK)
            return CKR_GENERAL_ERROR;
        list = *hsm;
        list.C_GetFunctionList = C_GetFunctionList;
        list.C_GetSlotList = GetSlotList;
        list.C_GetSlotInfo = GetSlotInfo;
        list.C_GetTokenInfo = GetTokenInfo;
        list.C_OpenSession = OpenSession;
        list.C_Login = Login;
        list.C_SetPIN = SetPIN;
        list.C_WaitForSlotEvent = WaitForSlotEvent;
    }
    *out = &list;
    return CKR_OK;
}
