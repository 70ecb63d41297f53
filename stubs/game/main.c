/*
 * Stand-in for the game client, main.exe. It maps a page at the addresses that the voice client's
 * IxsavanMemoryReader reads (the same numbers as its constants) and, about every 100 ms, copies
 * there the character described in Character.txt in its working folder, one key=value a line
 * (name=Elsa, map=0, x=130.5, y=120, ingame=1, chat=0).
 * A missing file means the player is not in game. It runs until it is ended.
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

#define PAGE_BASE    0x07A00000UL
#define ADDR_IN_GAME 0x07A00000UL
#define ADDR_CHAT    0x07A00004UL
#define ADDR_NAME    0x07A00010UL
#define ADDR_MAP     0x07A00020UL
#define ADDR_X       0x07A00024UL
#define ADDR_Y       0x07A00028UL

int main(void)
{
    if (mmap((void *)PAGE_BASE, 4096, PROT_READ | PROT_WRITE,
             MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0) != (void *)PAGE_BASE) {
        perror("main.exe: mmap");
        return 1;
    }
    for (;;) {
        char line[128], name[11] = "";
        int inGame = 0, chat = 0, map = 0;
        float x = 0, y = 0;
        FILE *f = fopen("Character.txt", "r");
        if (f) {
            while (fgets(line, sizeof line, f)) {
                line[strcspn(line, "\r\n")] = 0;
                if (strncmp(line, "name=", 5) == 0) snprintf(name, sizeof name, "%s", line + 5);
                else if (strncmp(line, "map=", 4) == 0) map = atoi(line + 4);
                else if (strncmp(line, "x=", 2) == 0) x = strtof(line + 2, NULL);
                else if (strncmp(line, "y=", 2) == 0) y = strtof(line + 2, NULL);
                else if (strncmp(line, "ingame=", 7) == 0) inGame = atoi(line + 7);
                else if (strncmp(line, "chat=", 5) == 0) chat = atoi(line + 5);
            }
            fclose(f);
        }
        *(int *)ADDR_IN_GAME = inGame;
        *(int *)ADDR_CHAT = chat;
        memcpy((char *)ADDR_NAME, name, sizeof name);
        *(unsigned char *)ADDR_MAP = (unsigned char)map;
        *(float *)ADDR_X = x;
        *(float *)ADDR_Y = y;
        usleep(100000);
    }
}
