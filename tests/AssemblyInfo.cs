// The engine keeps state in static caches (tile layers, the ASP.NET cache); tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
