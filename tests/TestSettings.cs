// Several tests swap process-wide state (Console output, static seams): run the test classes one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
