/*
 * Turns AnimationStatusChanged messages into the properties and texts that the animation dialog
 * binds to. The constructor subscribes the view model to the event aggregator, and Dispose
 * unsubscribes it, so Handle can run at any time between the two. Each message is queued onto the
 * view's dispatcher. Apply then copies its fields through the private setters, whose SetProperty
 * calls also raise the computed texts and flags that depend on them. The Status value decides
 * which buttons and commands are offered, and it decides whether Close has to ask before returning
 * true.
 */
using System;
using System.Windows;
using System.Windows.Input;
using LANLETRA.ProRender.CADKit.Animations;
using LANLETRA.ProRender.CADKit.Data;
using LANLETRA.ProRender.CADKit.UI.Mvvm;
using LANLETRA.ProRender.Framework.Events;
using Model = LANLETRA.ProRender.CADKit.Data.Model.Model;

namespace LANLETRA.ProRender.CADKit.UI.AnimationDialog
{
    /// <summary>
    /// Progress of a running animation for the animation dialog. Status messages may come from the
    /// render thread or the encoder's exit thread, so they are applied on the dialog's dispatcher.
    /// While frames are rendered or encoded, closing the dialog asks first; stopping is done by the
    /// owner disposing the animation once the dialog has closed.
    /// </summary>
    internal class AnimationDialogViewModel : Model, IDisposable, IEventHandler<AnimationStatusChanged>
    {
        private readonly AnimationDialogView _view;
        private readonly Animation _animation;
        private readonly IDataService _data;
        private readonly IEventAggregator _events;

        /// <summary>
        /// With these starting values the dialog reads "Initializing..." and "Cancel" before any
        /// message arrives, and IsRunning is already true, so Close asks even before the first
        /// frame.
        /// </summary>
        private AnimationStatus _status = AnimationStatus.None;
        private RenderStatusType _renderStatus = RenderStatusType.Initializing;
        private ButtonStatusType _buttonStatus = ButtonStatusType.StartCancel;
        private double _frameProgress;
        private double _totalProgress;
        private int _renderedFrames;
        private int _totalFrames;
        private string _timeRemaining;
        private string _errorMessage;

        public AnimationStatus Status
        {
            get { return _status; }
            private set
            {
                // StatusText, IsRunning, CanRetryEncode and CanOpenOutputDirectory are computed
                // from _status. They are only raised here, after SetProperty reports a real
                // change, and no batch is ever opened on this model.
                if (SetProperty(ref _status, value))
                {
                    NotifyPropertyChanged(nameof(StatusText));
                    NotifyPropertyChanged(nameof(IsRunning));
                    NotifyPropertyChanged(nameof(CanRetryEncode));
                    NotifyPropertyChanged(nameof(CanOpenOutputDirectory));
                }
            }
        }

        public RenderStatusType RenderStatus
        {
            get { return _renderStatus; }
            private set
            {
                if (SetProperty(ref _renderStatus, value))
                {
                    NotifyPropertyChanged(nameof(StatusText));
                }
            }
        }

        public ButtonStatusType ButtonStatus
        {
            get { return _buttonStatus; }
            private set
            {
                if (SetProperty(ref _buttonStatus, value))
                {
                    NotifyPropertyChanged(nameof(ButtonText));
                }
            }
        }

        /// <summary>
        /// Progress of the current frame, 0 to 100.
        /// </summary>
        public double FrameProgress
        {
            get { return _frameProgress; }
            private set { SetProperty(ref _frameProgress, value); }
        }

        /// <summary>
        /// Progress of the whole animation, 0 to 100.
        /// </summary>
        public double TotalProgress
        {
            get { return _totalProgress; }
            private set { SetProperty(ref _totalProgress, value); }
        }

        public int RenderedFrames
        {
            get { return _renderedFrames; }
            private set
            {
                if (SetProperty(ref _renderedFrames, value))
                {
                    NotifyPropertyChanged(nameof(FramesText));
                }
            }
        }

        public int TotalFrames
        {
            get { return _totalFrames; }
            private set
            {
                if (SetProperty(ref _totalFrames, value))
                {
                    NotifyPropertyChanged(nameof(FramesText));
                }
            }
        }

        public string TimeRemaining
        {
            get { return _timeRemaining; }
            private set { SetProperty(ref _timeRemaining, value); }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            private set
            {
                if (SetProperty(ref _errorMessage, value))
                {
                    NotifyPropertyChanged(nameof(HasError));
                }
            }
        }

        public bool HasError => !string.IsNullOrEmpty(_errorMessage);

        /// <summary>
        /// The shown frame is the next one to render, capped at the total: 0 of 10 rendered shows
        /// "Frame 1 of 10", and 10 of 10 shows "Frame 10 of 10" rather than 11.
        /// </summary>
        public string FramesText => $"Frame {Math.Min(_renderedFrames + 1, Math.Max(_totalFrames, 1))} of {_totalFrames}";

        public string StatusText
        {
            get
            {
                // The animation status wins. Render status texts appear only while Status is None,
                // and any other combination gives an empty string.
                switch (_status)
                {
                    case AnimationStatus.Rendering:
                        return "Rendering frames...";
                    case AnimationStatus.Encoding:
                        return "Encoding video...";
                    case AnimationStatus.Complete:
                        return "Animation complete.";
                    case AnimationStatus.IoError:
                        return "The animation frames could not be written.";
                    case AnimationStatus.EncodeError:
                        return "The video could not be encoded.";
                }

                switch (_renderStatus)
                {
                    case RenderStatusType.GeneratingShaderCache:
                        return "Generating shader cache...";
                    case RenderStatusType.Initializing:
                        return "Initializing...";
                }

                return "";
            }
        }

        public string ButtonText
        {
            get
            {
                switch (_buttonStatus)
                {
                    case ButtonStatusType.StartCancel:
                        return "Cancel";
                    case ButtonStatusType.Stop:
                        return "Stop";
                    case ButtonStatusType.Close:
                        return "Close";
                }

                return "";
            }
        }

        /// <summary>
        /// True until the animation has ended, successfully or not.
        /// </summary>
        public bool IsRunning => _status == AnimationStatus.None || _status == AnimationStatus.Rendering || _status == AnimationStatus.Encoding;

        /// <summary>
        /// Only an encoding failure can be retried. The frames are already on disk, and
        /// RetryEncodeCommand works on them.
        /// </summary>
        public bool CanRetryEncode => _status == AnimationStatus.EncodeError;

        public bool CanOpenOutputDirectory => _status == AnimationStatus.Complete;

        /// <summary>
        /// Cancel, Stop and Close all close the dialog; Close asks first while frames are running.
        /// </summary>
        public ICommand ButtonCommand => new DelegateCommand(() => _view.Close());

        /// <summary>
        /// Each read of these command properties builds a new DelegateCommand, so a binding holds
        /// whichever instance it read.
        /// </summary>
        public ICommand RetryEncodeCommand => new DelegateCommand(RetryEncode);

        public ICommand OpenOutputDirectoryCommand => new DelegateCommand(() => _animation.OpenOutputDirectory());

        public AnimationDialogViewModel(AnimationDialogView view, Animation animation, IDataService data, IEventAggregator events)
        {
            _view = view;
            _animation = animation;
            _data = data;
            _events = events;

            // Handle starts receiving messages from here on, possibly before the view has finished
            // loading. Handle only queues the work, so nothing touches the view until the
            // dispatcher runs it.
            _events.Subscribe(this);
        }

        public void Dispose()
        {
            _events.Unsubscribe(this);
        }

        /// <summary>
        /// Returns false to keep the dialog open: while frames are rendered or the video is
        /// encoded, the user is asked to confirm stopping the animation.
        /// </summary>
        public bool Close()
        {
            // Once the status is Complete, IoError or EncodeError, the dialog closes without
            // asking.
            if (!IsRunning)
            {
                return true;
            }

            // No is the default answer, so pressing Enter keeps the animation running. Only Yes
            // lets the dialog close.
            return MessageBox.Show(
                _view,
                "The animation has not finished. Do you want to stop it?",
                "Radeon ProRender",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        public void Handle(AnimationStatusChanged message)
        {
            // Published on the render or encoder thread; applied in order on the UI thread.
            _view.Dispatcher.InvokeAsync(() => Apply(message));
        }

        private void Apply(AnimationStatusChanged message)
        {
            Status = message.Status;
            // The message carries fractions from 0 to 1, and the bars take percent: 0.25 becomes
            // 25.
            FrameProgress = message.FrameProgress * 100.0;
            TotalProgress = message.TotalProgress * 100.0;
            RenderedFrames = message.RenderedFrames;
            TotalFrames = message.TotalFrames;
            TimeRemaining = message.TimeRemaining;

            // A message without an error keeps the error already shown.
            if (!string.IsNullOrEmpty(message.ErrorMessage))
            {
                ErrorMessage = message.ErrorMessage;
            }

            // ButtonStatus follows the phase. Before rendering the button offers Cancel, while
            // rendering or encoding it offers Stop, and after any end state it offers Close.
            switch (message.Status)
            {
                case AnimationStatus.None:
                    RenderStatus = RenderStatusType.Initializing;
                    ButtonStatus = ButtonStatusType.StartCancel;
                    break;

                case AnimationStatus.Rendering:
                    RenderStatus = RenderStatusType.Rendering;
                    ButtonStatus = ButtonStatusType.Stop;
                    break;

                // RenderStatus is left as it was, usually Rendering. StatusText reads Status
                // first, so it still shows the encoding text.
                case AnimationStatus.Encoding:
                    // The encoder runs on its own; closing only leaves it running.
                    ButtonStatus = ButtonStatusType.Stop;
                    break;

                // RenderStatus None with an end status makes StatusText come only from the
                // animation status.
                case AnimationStatus.Complete:
                case AnimationStatus.IoError:
                case AnimationStatus.EncodeError:
                    RenderStatus = RenderStatusType.None;
                    ButtonStatus = ButtonStatusType.Close;
                    break;
            }
        }

        private void RetryEncode()
        {
            // Apply never clears an error on its own, so clearing it here is what hides the old
            // message (HasError turns false) before the retry reports again.
            ErrorMessage = null;
            // Progress and the result of the retry come back as further AnimationStatusChanged
            // messages through Handle.
            _animation.RetryEncode();
        }
    }
}
