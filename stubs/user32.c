/* Stand-in for user32.dll's RegisterWindowMessage, which Mono on Linux lacks: the same string
   gives the same number in 0xC000-0xFFFF in every process, as the real call does. */
unsigned int RegisterWindowMessage(const char *name)
{
    unsigned int hash = 2166136261u;
    while (*name)
        hash = (hash ^ (unsigned char)*name++) * 16777619u;
    return 0xC000 + hash % 0x4000;
}
