namespace SeldaFen.App.Services;

/// <summary>Thống kê một bản đồ LED: số cổng, tên cảnh/bản đồ, loại LED và chi tiết theo cổng.</summary>
public sealed class MapStat
{
	public bool Ok;
	public string Error;
	public int PortCount;
	public string SceneName = "";
	public string MapName = "";
	/// <summary>
	/// The text fields start as a dash or empty, so they can be shown before they are filled.
	/// </summary>
	public string LedTypesText = "—";
	public string PerPortText = "—";
	public string Signature = "";
}
