// DisplayManagerCore keeps process-wide state (the OSD poller, the firmware monitor, the DDC/CI gate):
// one DisplayManager at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
