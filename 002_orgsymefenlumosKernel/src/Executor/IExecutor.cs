/*
 * Declares an executor bound to a scene list. It has playback commands (go, goTo, goBack, load,
 * pause, pauseBack, stop) and momentary controls taking an active flag (flash, swop, stomp, four
 * buttons), plus registration and naming. Changes are reported through OnExecutorChanged,
 * SwopChanged and OnExecutingAction, the last using the delegate declared here.
 */
using LumosLIB.Kernel;
using org.symefen.lumos.Kernel.Messaging;
using org.symefen.lumos.Kernel.Messaging.Producer;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.SceneList;
using System;

namespace org.symefen.lumos.Kernel.Executor
{
   public delegate void ExecutorActionEventHandler(IExecutor sender, ExecutorActionEventArgs a);

   public interface IExecutor : IGUIExecutor, IExecutorDefaultableParameter, ILookupable, IParameterable<ExecutorParameter>, IMessageProducer, ILumosSaveable
   {
      event LumosMessageEvent OnExecutorChanged;

      event ExecutorActionEventHandler OnExecutingAction;

      void go();

      void goTo(int index);

      void flash(bool active);

      void swop(bool active);

      void stomp(bool active);

      /// <summary>
      /// A call with one argument binds to the one-parameter stomp above, because C# prefers the
      /// overload that needs no default filled in; this overload is reached only when
      /// noExecutingEvent is passed explicitly.
      /// </summary>
      void stomp(bool active, bool noExecutingEvent = false);

      event EventHandler<EventArgs> SwopChanged;

      void load(int index);

      void goBack();

      void pause();

      void pauseBack();

      void button1(bool active);

      void button2(bool active);

      void button3(bool active);

      void button4(bool active);

      ISceneList SceneList { get; set; }

      uint ExecutorNumber { get; set; }

      void addSceneList(string sceneListID);

      void removeSceneList();

      object lookupExecutor(string[] parts, int pointer);

      void registerExecutor();

      void unregisterExecutor();

      void stop();

      string Name { get; set; }
   }
}
