using Xunit;

// The tests share process-wide state (environment variables such as SECURITY_STUBS_HOME, the
// current directory): they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
