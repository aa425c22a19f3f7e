/* Stand-in for the After Effects process, AfterFX: it only keeps running until it is ended. Its
   window is a file on the desktop stand-in (user32.c), written by whoever starts it. */
#include <unistd.h>

int main(void) {
  for (;;) pause();
}
