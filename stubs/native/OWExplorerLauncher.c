/* Stand-in for OWExplorerLauncher.dll, the native process monitor: SetLogFilePath,
   StartProcessMontior and StopProcessMontior. While started, a thread appends each second one line
   per busy process (time, pid, name, CPU %, RSS) to <folder>/ProcessMonitor.log. */
#include <dirent.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include "utf16.h"

#define MAX_PROCESSES 32768

struct sample
{
	int pid;
	unsigned long long ticks;
};

static char log_folder[4096] = ".";
static FILE *log_file;
static pthread_t monitor_thread;
static volatile int running;

int SetLogFilePath(const uint16_t *folder)
{
	utf16_to_utf8(folder, log_folder, sizeof log_folder);
	return 0;
}

/* Name, CPU ticks (utime + stime) and resident pages from /proc/<pid>/stat. */
static int read_process(int pid, char *name, size_t name_size, unsigned long long *ticks, long *rss_pages)
{
	char path[64], text[4096], *name_start, *name_end;
	unsigned long long utime, stime;
	size_t length;
	FILE *file;

	snprintf(path, sizeof path, "/proc/%d/stat", pid);
	if ((file = fopen(path, "r")) == NULL)
	{
		return 0;
	}
	length = fread(text, 1, sizeof text - 1, file);
	fclose(file);
	text[length] = 0;
	name_start = strchr(text, '(');
	name_end = strrchr(text, ')');
	if (name_start == NULL || name_end == NULL || sscanf(name_end + 2, "%*c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %llu %llu %*d %*d %*d %*d %*d %*d %*u %*u %ld", &utime, &stime, rss_pages) != 3)
	{
		return 0;
	}
	snprintf(name, name_size, "%.*s", (int)(name_end - name_start - 1), name_start + 1);
	*ticks = utime + stime;
	return 1;
}

static void *monitor(void *unused)
{
	static struct sample previous[MAX_PROCESSES], current[MAX_PROCESSES];
	int previous_count = 0, current_count, i, pid;
	double ticks_per_second = (double)sysconf(_SC_CLK_TCK), seconds;
	long page_kb = sysconf(_SC_PAGESIZE) / 1024, rss_pages;
	struct timespec last, now;
	unsigned long long ticks;
	char name[256], stamp[32];
	struct dirent *entry;
	time_t wall;
	DIR *proc;

	clock_gettime(CLOCK_MONOTONIC, &last);
	while (running)
	{
		clock_gettime(CLOCK_MONOTONIC, &now);
		seconds = (now.tv_sec - last.tv_sec) + (now.tv_nsec - last.tv_nsec) / 1e9;
		last = now;
		wall = time(NULL);
		strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&wall));
		current_count = 0;
		if ((proc = opendir("/proc")) != NULL)
		{
			while ((entry = readdir(proc)) != NULL && current_count < MAX_PROCESSES)
			{
				if ((pid = atoi(entry->d_name)) <= 0 || !read_process(pid, name, sizeof name, &ticks, &rss_pages))
				{
					continue;
				}
				current[current_count].pid = pid;
				current[current_count++].ticks = ticks;
				for (i = 0; i < previous_count; i++)
				{
					if (previous[i].pid == pid)
					{
						double cpu = 100.0 * (ticks - previous[i].ticks) / ticks_per_second / seconds;
						if (cpu >= 1.0)
						{
							fprintf(log_file, "%s %d %s %.1f%% %ld KB\n", stamp, pid, name, cpu, rss_pages * page_kb);
						}
						break;
					}
				}
			}
			closedir(proc);
		}
		fflush(log_file);
		memcpy(previous, current, current_count * sizeof current[0]);
		previous_count = current_count;
		for (i = 0; i < 10 && running; i++)
		{
			usleep(100000);
		}
	}
	return unused;
}

void StartProcessMontior(void)
{
	char path[4200];

	if (running)
	{
		return;
	}
	snprintf(path, sizeof path, "%s/ProcessMonitor.log", log_folder);
	if ((log_file = fopen(path, "a")) == NULL)
	{
		return;
	}
	running = 1;
	pthread_create(&monitor_thread, NULL, monitor, NULL);
}

void StopProcessMontior(void)
{
	if (!running)
	{
		return;
	}
	running = 0;
	pthread_join(monitor_thread, NULL);
	fclose(log_file);
}
