/*
 * Stand-in for the parts of iOS's /usr/lib/libSystem.dylib that this project calls, over Linux:
 * task_info (resident size from /proc/self/statm), mach_task_self_, mach_host_self,
 * host_page_size, host_statistics (free pages), sysctlbyname (hw.machine, hw.ncpu), and the
 * Apple System Log calls over a text store named by $ASL_STORE, a line "PID<tab>message" each.
 * The structures are laid out as the project's C# code declares them.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <sched.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/sysinfo.h>
#include <sys/utsname.h>
#include <unistd.h>

#define KERN_SUCCESS 0
#define KERN_INVALID_ARGUMENT 4
#define TASK_BASIC_INFO 4
#define HOST_VM_INFO 2
#define HOST_PORT 0x103

/* Read as a pointer-sized value through Dlfcn.GetIntPtr. */
unsigned long mach_task_self_ = 0x203;

struct task_basic_info {
	int suspend_count, virtual_size, resident_size;
	long user_time, system_time;
	int policy;
};

struct vm_statistics {
	int free_count, active_count, inactive_count, wire_count, zero_fill_count, reactivations;
	int pageins, pageouts, faults, cow_faults, lookups, hits;
};

int task_info(int task, int flavor, struct task_basic_info *info, int *count)
{
	long pages, resident;
	FILE *statm;

	if ((unsigned long)task != mach_task_self_ || flavor != TASK_BASIC_INFO || *count < (int)(sizeof *info / sizeof(int)))
		return KERN_INVALID_ARGUMENT;
	statm = fopen("/proc/self/statm", "r");
	if (statm == NULL)
		return KERN_INVALID_ARGUMENT;
	if (fscanf(statm, "%ld %ld", &pages, &resident) != 2) {
		fclose(statm);
		return KERN_INVALID_ARGUMENT;
	}
	fclose(statm);
	memset(info, 0, sizeof *info);
	info->virtual_size = (int)(pages * sysconf(_SC_PAGESIZE));
	info->resident_size = (int)(resident * sysconf(_SC_PAGESIZE));
	*count = sizeof *info / sizeof(int);
	return KERN_SUCCESS;
}

int mach_host_self(void)
{
	return HOST_PORT;
}

int host_page_size(int host, int *page_size)
{
	if (host != HOST_PORT)
		return KERN_INVALID_ARGUMENT;
	*page_size = (int)sysconf(_SC_PAGESIZE);
	return KERN_SUCCESS;
}

int host_statistics(int host, int flavor, struct vm_statistics *stats, int *count)
{
	struct sysinfo info;

	if (host != HOST_PORT || flavor != HOST_VM_INFO || *count < (int)(sizeof *stats / sizeof(int)) || sysinfo(&info) != 0)
		return KERN_INVALID_ARGUMENT;
	memset(stats, 0, sizeof *stats);
	stats->free_count = (int)((unsigned long long)info.freeram * info.mem_unit / sysconf(_SC_PAGESIZE));
	*count = sizeof *stats / sizeof(int);
	return KERN_SUCCESS;
}

int sysctlbyname(const char *name, void *oldp, size_t *oldlenp, void *newp, size_t newlen)
{
	struct utsname uts;
	cpu_set_t cpus;
	int ncpu;
	const void *value;
	size_t length;

	if (strcmp(name, "hw.machine") == 0 && uname(&uts) == 0) {
		value = uts.machine;
		length = strlen(uts.machine) + 1;
	} else if (strcmp(name, "hw.ncpu") == 0 && sched_getaffinity(0, sizeof cpus, &cpus) == 0) {
		ncpu = CPU_COUNT(&cpus);
		value = &ncpu;
		length = sizeof ncpu;
	} else {
		errno = ENOENT;
		return -1;
	}
	if (oldp != NULL) {
		if (*oldlenp < length) {
			errno = ENOMEM;
			return -1;
		}
		memcpy(oldp, value, length);
	}
	*oldlenp = length;
	return 0;
}

/* The Apple System Log: a query holds one key and value; a response, the matching messages. */
struct asl_msg {
	char *key, *value;
	char pid[16];
	char *message;
	struct asl_msg *next;
};

struct asl_response {
	struct asl_msg *first, *current;
};

void *asl_new(unsigned type)
{
	return calloc(1, sizeof(struct asl_msg));
}

int asl_set_query(struct asl_msg *query, const char *key, const char *value, unsigned op)
{
	free(query->key);
	free(query->value);
	query->key = strdup(key);
	query->value = strdup(value);
	return 0;
}

const char *asl_get(struct asl_msg *msg, const char *key)
{
	if (strcmp(key, "PID") == 0)
		return msg->pid;
	if (strcmp(key, "Message") == 0)
		return msg->message;
	return NULL;
}

struct asl_response *asl_search(void *client, struct asl_msg *query)
{
	struct asl_response *response = calloc(1, sizeof *response);
	struct asl_msg **tail = &response->first, *msg;
	const char *path = getenv("ASL_STORE"), *field;
	char *line = NULL, *tab;
	size_t size = 0;
	FILE *store = path ? fopen(path, "r") : NULL;

	while (store != NULL && getline(&line, &size, store) != -1) {
		line[strcspn(line, "\n")] = '\0';
		tab = strchr(line, '\t');
		if (tab == NULL || tab - line >= (long)sizeof msg->pid)
			continue;
		msg = calloc(1, sizeof *msg);
		memcpy(msg->pid, line, tab - line);
		msg->message = strdup(tab + 1);
		field = query->key ? asl_get(msg, query->key) : NULL;
		if (query->key != NULL && (field == NULL || strcmp(field, query->value) != 0)) {
			free(msg->message);
			free(msg);
			continue;
		}
		*tail = msg;
		tail = &msg->next;
	}
	free(line);
	if (store != NULL)
		fclose(store);
	response->current = response->first;
	return response;
}

struct asl_msg *aslresponse_next(struct asl_response *response)
{
	struct asl_msg *msg = response->current;

	if (msg != NULL)
		response->current = msg->next;
	return msg;
}

void aslresponse_free(struct asl_response *response)
{
	struct asl_msg *msg = response->first, *next;

	for (; msg != NULL; msg = next) {
		next = msg->next;
		free(msg->message);
		free(msg);
	}
	free(response);
}

void asl_free(struct asl_msg *msg)
{
	free(msg->key);
	free(msg->value);
	free(msg);
}
