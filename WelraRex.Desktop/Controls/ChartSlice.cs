namespace WelraRex.Desktop.Controls;

/// <summary>Một lát dữ liệu cho biểu đồ: nhãn kèm giá trị.</summary>
public sealed record ChartSlice(string Label, double Value);
