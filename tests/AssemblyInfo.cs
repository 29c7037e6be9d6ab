using Xunit;

// The program keeps its paths in process-wide environment variables (LORVOTIA_ROOT and friends)
// and drives one WinForms message loop, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
