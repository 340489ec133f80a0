using System;
using System.Threading;

namespace DRG.DRGInterfaceClient
{
    /// <summary>内部整点轮询：计时器在线程池线程上触发，每到整点调用一次 form.TriggerSync()。</summary>
    public class SchedulerService
    {
        private readonly MainForm _form;
        private Timer _timer;

        public SchedulerService(MainForm form)
        {
            _form = form;
        }

        public void StartHourly()
        {
            Stop();
            _timer = new Timer(Tick, null, UntilNextHour(), TimeSpan.FromHours(1));
            Logger.Info("已启动整点轮询");
        }

        public void Stop()
        {
            if (_timer == null) return;
            _timer.Dispose();
            _timer = null;
            Logger.Info("已停止整点轮询");
        }

        private void Tick(object state)
        {
            Logger.Info("整点轮询触发同步");
            _form.TriggerSync();
        }

        private static TimeSpan UntilNextHour()
        {
            var now = DateTime.Now;
            return new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0).AddHours(1) - now;
        }
    }
}
