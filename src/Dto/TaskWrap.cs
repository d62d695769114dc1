namespace Evmevik.Application.UploadBadgeOffline.Dto;

/// <summary>
/// Task包装类型
/// </summary>
/// <param name="startTime">任务开启执行时间</param>
/// <param name="task">等待的任务</param>
/// <param name="repeat">循环执行任务知道检测到任务已完成</param>
public class TaskWrap(DateTime startTime, Task task, bool repeat)
{
    /// <summary>
    /// The time the wrapped task started, used with ExecutionCount to track repeated runs.
    /// </summary>
    public DateTime StartTime { get; } = startTime;

    public Task Task { get; } = task;
    public int ExecutionCount { get; set; }

    public bool Repeat { get; } = repeat;
}
