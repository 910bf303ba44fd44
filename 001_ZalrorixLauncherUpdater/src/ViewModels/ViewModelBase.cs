/*
 * Base for view models that raise PropertyChanged for WPF bindings. SetProperty stores a new value
 * and raises the event only when the value differs under the type's default equality, so assigning
 * the same value again notifies no one. The property name comes from the calling setter through
 * CallerMemberName.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Zalrorix.LauncherUpdater.ViewModels
{
    /// <summary>视图模型基类，提供属性变更通知。</summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>属性值变化时更新内部字段并通知绑定。</summary>
        /// <param name="field">属性背后的引用。</param>
        /// <param name="value">新值。</param>
        /// <param name="propertyName">属性名称；默认由编译器填写调用者名称。</param>
        /// <returns>值发生变化且已经发送通知时为 <c>true</c>。</returns>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>通知 XAML 绑定某个属性已变化。</summary>
        /// <param name="propertyName">属性名称；默认由编译器填写调用者名称。</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call skips raising when no binding has subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
