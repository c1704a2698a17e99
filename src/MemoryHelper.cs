using System;
using System.Runtime.InteropServices;
using ObjCRuntime;

namespace Xamarin.InsightsCore
{
    internal class MemoryHelper
   {
        private struct task_basic_info
        {
            public int suspend_count;   /* suspend count for task */
            public int virtual_size;    /* virtual memory size (bytes) */
            public int resident_size;   /* resident memory size (bytes) */
            public long user_time;      /* total user run time for terminated threads */
            public long system_time;    /* total system run time for terminated threads */
            public int policy;          /* default policy for new threads */
        }

	    private static int machTaskSelf = -2;
	    private static int machHostSelf;

        [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "task_info")]
        private static extern int task_info(
            int target_task,
            int flavor,
            ref task_basic_info task_info_out,
            ref int task_info_outCnt);

        [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "mach_host_self")]
        private static extern int mach_host_self();


        [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "host_page_size")]
        private static extern int host_page_size(int host_priv, out int page_size);


        const int KERN_SUCCESS = 0;
        const int TASK_BASIC_INFO = 4;  /* Basic task_info call */
        const int HOST_VM_INFO = 2; /* Virtual Memory  statistics*/

        private struct vm_statistics
        {
            public int free_count;        /* # of pages free */
            public int active_count;        /* # of pages active */
            public int inactive_count;        /* # of pages inactive */
            public int wire_count;        /* # of pages wired down */
            public int zero_fill_count;        /* # of zero fill pages */
            public int reactivations;        /* # of pages reactivated */
            public int pageins;        /* # of pageins */
            public int pageouts;        /* # of pageouts */
            public int faults;            /* # of faults */
            public int cow_faults;        /* # of copy-on-writes faults */
            public int lookups;        /* object cache lookups */
            public int hits;            /* object cache hits */

        }

        [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "host_statistics")]
        private static extern int host_statistics(int host_priv, int flavor, ref vm_statistics host_info, ref int host_info_count);


		public static long GetResidentSize()
		{
			// mach_task_self is inlined in /usr/include/mach/task.h as the mach_task_self_ symbol,
			// so it is looked up dynamically.
			var task_info_out = new task_basic_info();
			int task_info_count = Marshal.SizeOf(typeof(task_basic_info));
			if (machTaskSelf == -2)
			{
				var libHandle = Dlfcn.dlopen("/usr/lib/libSystem.dylib", 0);
				machTaskSelf = (int)Dlfcn.GetIntPtr(libHandle, "mach_task_self_");
				Dlfcn.dlclose(libHandle);
			}
			int info = task_info(machTaskSelf, TASK_BASIC_INFO, ref task_info_out, ref task_info_count);
			if (info != KERN_SUCCESS)
				return -1;       // Can't access? 
			return task_info_out.resident_size;
		}

        public static long GetFreeMemory()
        {
            vm_statistics vmStat = new vm_statistics();

            // mach_host_self adds a reference to the host port each call, so it is taken once.
            if (machHostSelf == 0)
                machHostSelf = mach_host_self();
            int host = machHostSelf;
            int pagesize;
            if(host_page_size(host, out pagesize) != KERN_SUCCESS)
            {
                return -1;
            }


            int host_info_count = Marshal.SizeOf(typeof(vm_statistics)) / sizeof(int);

            if(host_statistics(host, HOST_VM_INFO, ref vmStat, ref host_info_count) != KERN_SUCCESS)
            {
                return -1;
            }


            return (long)vmStat.free_count * pagesize;

        }



    }
}
