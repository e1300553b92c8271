/*
 * Wraps one prune candidate for display, exposing its name, detail and formatted size.
 */
using System;
using BoxCar.Core;

namespace BoxCar.App.ViewModels;

public sealed class PruneCandidateViewModel : ViewModelBase
{
    public PruneCandidateViewModel(PruneCandidate candidate)
    {
        this.candidate = candidate;
    }

    public string Name
    {
        get { return candidate.Name; }
    }

    public string Detail
    {
        get { return candidate.Detail; }
    }

    public bool HasSize
    {
        get { return candidate.Size > 0; }
    }

    public string SizeText
    {
        // Negative sizes are clamped to zero before the unsigned conversion, and HasSize is false
        // for them.
        get { return ContainerDetailViewModel.FormatBytes((UInt64)Math.Max(candidate.Size, 0)); }
    }

    private PruneCandidate candidate;
}
