/* Stand-in for macOS's libSystem.dylib: sysctlbyname for the names the library reads, answered
   from this machine (/etc/os-release, /proc, /sys, sysconf), with macOS's two calls: no buffer
   gives the size, a buffer too small ENOMEM, an unknown name ENOENT. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

/* The text after "KEY" and the separator SEPARATOR on a line of FILE, without quotes. */
static int readField(const char *file, const char *key, char separator, char *value, size_t size)
{
  FILE *stream = fopen(file, "r");
  char line[512];
  int found = 0;

  if (stream == NULL)
    {
      return 0;
    }
  while (!found && fgets(line, sizeof line, stream) != NULL)
    {
      size_t keyLength = strlen(key);
      char *start = line + keyLength, *end;

      if (strncmp(line, key, keyLength) != 0)
        {
          continue;
        }
      while (*start == ' ' || *start == '\t')
        {
          start++;
        }
      if (*start++ != separator)
        {
          continue;
        }
      start += strspn(start, " \t\"");
      end = start + strcspn(start, "\"\n");
      *end = '\0';
      snprintf(value, size, "%s", start);
      found = 1;
    }
  fclose(stream);
  return found;
}

/* A frequency in kHz from /sys, in Hz. */
static int readFrequency(const char *file, int64_t *hertz)
{
  FILE *stream = fopen(file, "r");
  long long kilohertz;
  int found;

  if (stream == NULL)
    {
      return 0;
    }
  found = fscanf(stream, "%lld", &kilohertz) == 1;
  fclose(stream);
  *hertz = kilohertz * 1000;
  return found;
}

static int answer(const void *value, size_t size, void *oldp, size_t *oldlenp)
{
  if (oldp != NULL)
    {
      if (*oldlenp < size)
        {
          errno = ENOMEM;
          return -1;
        }
      memcpy(oldp, value, size);
    }
  *oldlenp = size;
  return 0;
}

int sysctlbyname(const char *name, void *oldp, size_t *oldlenp, void *newp, size_t newlen)
{
  char text[256];
  int64_t int64;
  int32_t int32;

  if (strcmp(name, "kern.osproductversion") == 0
      && readField("/etc/os-release", "VERSION_ID", '=', text, sizeof text))
    {
      return answer(text, strlen(text) + 1, oldp, oldlenp);
    }
  if (strcmp(name, "hw.memsize") == 0)
    {
      int64 = (int64_t)sysconf(_SC_PHYS_PAGES) * sysconf(_SC_PAGESIZE);
      return answer(&int64, sizeof int64, oldp, oldlenp);
    }
  if (strcmp(name, "hw.optional.arm64") == 0)
    {
#if defined(__aarch64__)
      int32 = 1;
#else
      int32 = 0;
#endif
      return answer(&int32, sizeof int32, oldp, oldlenp);
    }
  if ((strcmp(name, "hw.cpufrequency_max") == 0
       && readFrequency("/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq", &int64))
      || (strcmp(name, "hw.cpufrequency") == 0
          && readFrequency("/sys/devices/system/cpu/cpu0/cpufreq/scaling_cur_freq", &int64)))
    {
      return answer(&int64, sizeof int64, oldp, oldlenp);
    }
  if ((strcmp(name, "machdep.cpu.vendor") == 0
       && readField("/proc/cpuinfo", "vendor_id", ':', text, sizeof text))
      || (strcmp(name, "machdep.cpu.brand_string") == 0
          && readField("/proc/cpuinfo", "model name", ':', text, sizeof text)))
    {
      return answer(text, strlen(text) + 1, oldp, oldlenp);
    }
  if (strcmp(name, "machdep.cpu.core_count") == 0)
    {
      int32 = (int32_t)sysconf(_SC_NPROCESSORS_ONLN);
      return answer(&int32, sizeof int32, oldp, oldlenp);
    }
  errno = ENOENT;
  return -1;
}
