/* Stand-in for the game client, for trying the program and its tests on Linux. Built as an
 * executable named wow: it lays out at its own base plus the addresses of Addresses (MemoryReader.cs)
 * the values that Game reads, and changes one when a line "field value" comes on its standard
 * input, so that a running client's gold can change.
 * Usage: wow BNETID WOWACCOUNT REALM CHARACTER FACTIONTEMPLATE COPPERS [GUILD GUILDCOPPERS BANKOPEN]
 * Fields: bnet account realm character faction coppers guild guildcoppers bank */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

extern char __executable_start[];
static char *base;
#define AT(type, offset) (*(type *)(base + (offset)))

/* The object manager, another object, the player, the realm and the guild, at free places of the region */
enum { Region = 0x1E00000, Manager = 0x1E00000, Other = 0x1E10000, Player = 0x1E20000, Realm = 0x1E30000, Guild = 0x1E31000 };
static const char *fields[] = { "bnet", "account", "realm", "character", "faction", "coppers", "guild", "guildcoppers", "bank" };

static void set(const char *field, const char *value)
{
    if (!strcmp(field, fields[0])) strncpy(base + 0x275B980, value, 63);
    else if (!strcmp(field, fields[1])) strncpy(base + 0x27BD5D0, value, 63);
    else if (!strcmp(field, fields[2])) strncpy(base + Realm + 928, value, 63);
    else if (!strcmp(field, fields[3])) strncpy(base + 0x256E638, value, 63);
    else if (!strcmp(field, fields[4])) AT(int32_t, Player + 0x15B4) = atoi(value);
    else if (!strcmp(field, fields[5])) AT(int64_t, Player + 0x3548) = atoll(value);
    else if (!strcmp(field, fields[6]))
    {
        strncpy(base + Guild + 0x54, value, 63);
        AT(int64_t, Player + 0x16D0) = *value ? 1LL << 0x3A : 0;
        AT(char *, 0x226A590) = *value ? base + Guild : NULL;
    }
    else if (!strcmp(field, fields[7])) AT(int64_t, 0x272EFD8) = atoll(value);
    else if (!strcmp(field, fields[8])) AT(char, 0x272EEB0) = (char)atoi(value);
}

int main(int argc, char **argv)
{
    char line[320], *value;
    base = __executable_start;
    if (argc < 7 || mmap(base + Region, 0xA00000, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0) != base + Region)
    {
        fputs("usage: wow BNETID WOWACCOUNT REALM CHARACTER FACTIONTEMPLATE COPPERS [GUILD GUILDCOPPERS BANKOPEN]\n", stderr);
        return 1;
    }
    strcpy(base + 0x1ECA53C, "29981");
    AT(char, 0x26FA0E4) = 1;
    AT(char *, 0x256D9B0) = base + Realm;
    AT(char *, 0x26615D0) = base + Manager;
    AT(char *, Manager + 0x200) = base + Other;
    AT(char *, Other + 0x1F0) = base + Player;
    /* the other object's GUID differs from the player's in its upper half only */
    AT(uint64_t, Manager + 0x220) = AT(uint64_t, Player + 0x48) = AT(uint64_t, Other + 0x48) = 7;
    AT(uint64_t, Manager + 0x228) = AT(uint64_t, Player + 0x50) = 2;
    AT(uint64_t, Other + 0x50) = 1;
    for (int i = 1; i < argc && i <= 9; i++)
        set(fields[i - 1], argv[i]);
    while (fgets(line, sizeof line, stdin))
    {
        line[strcspn(line, "\n")] = 0;
        if ((value = strchr(line, ' ')))
        {
            *value++ = 0;
            set(line, value);
        }
    }
    for (;;)
        pause();
}
