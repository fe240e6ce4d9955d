using CommunityToolkit.Mvvm.ComponentModel;

namespace SalonCheckin.ViewModels;

/// <summary>
/// צ'יפ קטגוריה בבחירת השירות.
/// </summary>
public partial class CategoryChip : ObservableObject
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Icon { get; init; } = "◆";

    /// <summary>האם הצ'יפ נבחר.</summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>מספר השירותים שנבחרו בקטגוריה של צ'יפ זה.</summary>
    [ObservableProperty]
    private int _pickedCount;

    /// <summary>true אם pickedCount>0.</summary>
    [ObservableProperty]
    private bool _hasPicked;

    /// <summary>
    /// Runs only when PickedCount actually changes, keeping HasPicked true exactly when the count
    /// exceeds zero. Setting HasPicked elsewhere would break that link.
    /// </summary>
    partial void OnPickedCountChanged(int value)
    {
        HasPicked = value > 0;
    }
}
