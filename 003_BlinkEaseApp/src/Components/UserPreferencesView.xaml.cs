/*
 * Turns the preference controls' check events into edits of the bound view model's
 * TemporaryPreferences. Each handler requires the BindingContext to be a UserPreferencesViewModel
 * and the sending control to carry a PickerOption of the expected type. It then writes the
 * option's value into the matching setting and calls TriggerPreferenceChange. Radio handlers act
 * only when a button becomes checked, so the button unchecked in the same group causes no second
 * write. Camera sources are requested once the view has loaded.
 */
using BlinkEase.App.Components.ViewModels;

namespace BlinkEase.App.Components;

public partial class UserPreferencesView : ContentView
{
	public UserPreferencesView()
	{
		this.InitializeComponent();
	}

	private void RadioButton_CameraSource_CheckedChanged(object sender, CheckedChangedEventArgs e)
	{
		if (e.Value
			&& this.BindingContext is UserPreferencesViewModel viewModel
			&& sender is RadioButton radioButton
			&& radioButton.BindingContext is PickerOption<string> option)
		{
			// CameraPreferences is read, changed and assigned back as a whole, so the update goes
			// through the setter and reaches TemporaryPreferences even if the getter returns a
			// copy.
			var cameraPreferences = viewModel.TemporaryPreferences.CameraPreferences;
			cameraPreferences.PreferedSourceId = option.Value;
			viewModel.TemporaryPreferences.CameraPreferences = cameraPreferences;
			viewModel.TriggerPreferenceChange();
		}
	}

	private void RadioButton_FpsDisplay_CheckedChanged(object sender, CheckedChangedEventArgs e)
	{
		if (e.Value
			&& this.BindingContext is UserPreferencesViewModel viewModel
			&& sender is RadioButton radioButton
			&& radioButton.BindingContext is PickerOption<float> option)
		{
			var cameraPreferences = viewModel.TemporaryPreferences.CameraPreferences;
			cameraPreferences.PreferedFps = option.Value;
			viewModel.TemporaryPreferences.CameraPreferences = cameraPreferences;
			viewModel.TriggerPreferenceChange();
		}
	}

	private void RadioButton_MinBpm_CheckedChanged(object sender, CheckedChangedEventArgs e)
	{
		if (e.Value
			&& this.BindingContext is UserPreferencesViewModel viewModel
			&& sender is RadioButton radioButton
			&& radioButton.BindingContext is PickerOption<ushort> option)
		{
			viewModel.TemporaryPreferences.TargetMinBpm = option.Value;
			viewModel.TriggerPreferenceChange();
		}
	}

	private void RadioButton_ReminderInterval_CheckedChanged(object sender, CheckedChangedEventArgs e)
	{
		if (e.Value
			&& this.BindingContext is UserPreferencesViewModel viewModel
			&& sender is RadioButton radioButton
			&& radioButton.BindingContext is PickerOption<int> option)
		{
			// The option holds minutes: a value of 20 becomes a 20-minute TimeSpan.
			viewModel.TemporaryPreferences.ReminderInterval = TimeSpan.FromMinutes(option.Value);
			viewModel.TriggerPreferenceChange();
		}
	}

	private void RadioButton_EarThreshold_CheckedChanged(object sender, CheckedChangedEventArgs e)
	{
		if (e.Value
			&& this.BindingContext is UserPreferencesViewModel viewModel
			&& sender is RadioButton radioButton
			&& radioButton.BindingContext is PickerOption<float> option)
		{
			viewModel.TemporaryPreferences.EarThreshold = option.Value;
			viewModel.TriggerPreferenceChange();
		}
	}

	private void CheckBox_Behaviour_CheckedChanged(object sender, CheckedChangedEventArgs e)
	{
		// Unlike the radio handlers, both checked and unchecked states are applied, since an
		// unchecked box is itself a setting.
		if (this.BindingContext is UserPreferencesViewModel viewModel
			&& sender is CheckBox checkBox
			&& checkBox.BindingContext is PickerOption<ushort> option)
		{
			switch (option.Value)
			{
				case 0:
					// Inverted: a checked box turns ForceUseCPU off.
					viewModel.TemporaryPreferences.ForceUseCPU = !e.Value;
					break;
				case 1:
					viewModel.TemporaryPreferences.AutoTrackOnStart = e.Value;
					break;
				case 2:
					viewModel.TemporaryPreferences.AutoTrackOnError = e.Value;
					break;
			}

			// Runs even when option.Value matches no case.
			viewModel.TriggerPreferenceChange();
		}
	}

	private async void ContentView_Loaded(object sender, EventArgs e)
	{
		if (this.BindingContext is UserPreferencesViewModel viewModel)
		{
			// This is an async void event handler, so no caller observes an exception from this
			// call.
			await viewModel.LoadCameraSourcesAsync();
		}
	}
}
