/*
 * Throttles repeated updates. The first caller runs a loop that applies a value, waits Delay
 * milliseconds, and then applies only the latest value that arrived in the meantime. Later callers
 * just store their value and return. A value equal to the empty value means nothing is pending and
 * ends the loop, and an optional CountdownEvent counts calls that have not finished yet.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace QuavaVex.Util {
  // cf https://stackoverflow.com/questions/18890592/throttling-restricting-a-method-to-be-run-only-once-per-timespan
  public class LimitUpdates<T> {
    private static Logger _logger = LogManager.GetLogger("LimitUpdates");

    /// <param name="inDelay">number of milliseconds delay.</param>
    /// <remarks>
    /// Limiting type is constant.
    /// Javascript calls it 'debouncing'; .net calls this type of countdown, throttling.
    /// </remarks>
    public LimitUpdates(T inEmptyValue, int inDelay = 60, bool inSkipRepeats = true,
      CountdownEvent countdownHandler = null) {
      _countdownHandler = countdownHandler;
      _emptyValue = inEmptyValue;
      Delay = inDelay;
      SkipRepeats = inSkipRepeats;
      // Because last-applied starts at the empty value, a first update equal to it is skipped when
      // SkipRepeats is on.
      _nextUpdate = _lastAppliedValue = inEmptyValue;
    }

    /// <summary>
    /// Call `callback` on `value` not more often than every Delay milliseconds .</summary>
    /// <param name="callback">Function to call on current value when update is released.</param>
    /// <param name="delayFirst">
    /// True to wait Delay milliseconds before calling callback; false calls callback on first update.</param>
    public async Task ApplyChange(T value, Action<T> callback, bool delayFirst = false) {
      // Both normal returns signal once, which balances this AddCount.
      _countdownHandler?.AddCount();

      T currentUpdate;
      lock (_updateLock) {
        _nextUpdate = value;

        // if a countdown is in progress
        if (_limitIsOn) {
          _logger.Info("InternalLimitTabSizeUpdates - delay in progress.  {0} written to _nextTabOverflow for update after the delay.", value?.ToString() ?? "null");
          _countdownHandler?.Signal();
          // Example with Delay 60: A starts the loop, then B at 20 ms and C at 40 ms each
          // overwrite _nextUpdate, so after the wait only C is applied.
          return; // don't do anything more with the method; new param is saved to use later
        }

        _limitIsOn = true;
        currentUpdate = value;
        _nextUpdate = _emptyValue;
      }

      try {
      do {
        // have to wait for the first change to the system?
        if (delayFirst) {
          await Task.Delay(Delay);
        }

        // check allowed by setting?
        if (SkipRepeats == false || Comparer<T>.Default.Compare(_lastAppliedValue, currentUpdate) != 0) {
          callback?.Invoke(currentUpdate);
        }

        // wait to allow more changes to accumulate
        await Task.Delay(Delay);

        // see if any changes came while waiting
        lock (_updateLock) {
          _lastAppliedValue = currentUpdate;
          currentUpdate = _nextUpdate; // use loop. change came while delay in progress
          _nextUpdate = _emptyValue;
          // The loop ends once the pending value equals the empty value; until then the caller
          // awaiting this method stays inside the loop.
          _limitIsOn = Comparer<T>.Default.Compare(currentUpdate, _emptyValue) != 0;
        }
      } while (_limitIsOn);
      } catch {
        lock (_updateLock) {
          _limitIsOn = false;
        }
        throw;
      } finally {
        _countdownHandler?.Signal();
      }
    }

    private T _emptyValue;
    private T _nextUpdate;
    private T _lastAppliedValue;
    private object _updateLock = new object();
    private CountdownEvent _countdownHandler;
    private bool _limitIsOn;

    public int Delay { get; set; }
    public bool SkipRepeats { get; set; }
  }
}
