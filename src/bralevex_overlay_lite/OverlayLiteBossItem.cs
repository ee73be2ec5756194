/*
 * Holds one boss row for data binding. Each property setter stores its value and raises
 * PropertyChanged with that property's name, so bound controls refresh live. Null strings become
 * empty, except for TextColor, which falls back to its default colour.
 */
using System.ComponentModel;

namespace bralevex_overlay_lite;

public sealed class OverlayLiteBossItem : INotifyPropertyChanged
{
	public string Key
	{
		get => _key;
		set
		{
			_key = value ?? "";
			OnChanged(nameof(Key));
		}
	}
	public string Name
	{
		get => _name;
		set
		{
			_name = value ?? "";
			OnChanged(nameof(Name));
		}
	}
	/// <summary>
	/// This is the raw countdown value, and RemainText is set separately rather than derived from
	/// it here.
	/// </summary>
	public double RemainingMilliseconds
	{
		get => _remainingMilliseconds;
		set
		{
			_remainingMilliseconds = value;
			OnChanged(nameof(RemainingMilliseconds));
		}
	}
	public string RemainText
	{
		get => _remainText;
		set
		{
			_remainText = value ?? "";
			OnChanged(nameof(RemainText));
		}
	}
	public string LineText
	{
		get => _lineText;
		set
		{
			_lineText = value ?? "";
			OnChanged(nameof(LineText));
		}
	}
	public string TextColor
	{
		get => _textColor;
		set
		{
			_textColor = value ?? "#55FFE6";
			OnChanged(nameof(TextColor));
		}
	}
	public event PropertyChangedEventHandler? PropertyChanged;
	/// <summary>
	/// Raised even when the new value equals the old one, so every assignment triggers a refresh.
	/// </summary>
	private void OnChanged(string n)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
	}
	private string _key = "";
	private string _name = "";
	private double _remainingMilliseconds;
	private string _remainText = "";
	private string _lineText = "";
	private string _textColor = "#55FFE6";
}
