/*
 * Runs the component lifecycle frame by frame. Requests passed to SceneManager.host are only
 * queued; Frame applies them first, then calls Awake and Start once per behaviour (tracked in
 * m_Awoken and m_Started), Update on each, steps the coroutines and clears the pressed keys. Only
 * behaviours on active objects take part, so one on an inactive object is neither awoken nor
 * updated until it is shown.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Does the Unity player's part: builds the scenes the scripts ask for, calls Awake, Start,
/// Update and OnDestroy on their components and steps the coroutines, one frame at a time.
/// </summary>
public class UnityPlayer
{
    private readonly Dictionary<string, List<GameObject>> m_Scenes = new Dictionary<string, List<GameObject>>();
    /// <summary>
    /// A null mode marks an unload request: the named scene is unloaded and nothing is loaded.
    /// </summary>
    private readonly Queue<(string name, LoadSceneMode? mode, AsyncOperation operation)> m_Requests = new Queue<(string, LoadSceneMode?, AsyncOperation)>();
    private readonly HashSet<MonoBehaviour> m_Awoken = new HashSet<MonoBehaviour>();
    private readonly HashSet<MonoBehaviour> m_Started = new HashSet<MonoBehaviour>();

    public UnityPlayer()
    {
        SceneManager.host = (name, mode, operation) =>
        {
            lock (m_Requests)
            {
                m_Requests.Enqueue((name, mode, operation));
            }
        };
    }

    public IEnumerable<string> LoadedScenes { get { return m_Scenes.Keys; } }

    /// <summary>
    /// Builds a scene's objects and wakes them, as loading a scene does.
    /// </summary>
    public void Load(string scene)
    {
        m_Scenes[scene] = Scenes.Build(scene);
        Awake();
    }

    public void Frame()
    {
        lock (m_Requests)
        {
            while (m_Requests.Count > 0)
            {
                var request = m_Requests.Dequeue();
                if (request.mode != LoadSceneMode.Additive)
                {
                    // Single unloads every loaded scene before loading, while an unload request
                    // removes only the scene of that name; the keys are copied first because
                    // Unload changes m_Scenes.
                    foreach (var loaded in m_Scenes.Keys.Where(s => request.mode == LoadSceneMode.Single || s == request.name).ToArray())
                    {
                        Unload(loaded);
                    }
                }
                if (request.mode != null)
                {
                    Load(request.name);
                }
                // Marked done after loading, so a coroutine waiting on the operation resumes in
                // this frame's StepAll.
                request.operation.isDone = true;
            }
        }

        Awake();
        // HashSet.Add returns true only the first time, which makes it the once-only filter;
        // ToArray takes the list before any Start runs. A Start that returns an IEnumerator
        // becomes a coroutine.
        foreach (var behaviour in Behaviours().Where(m_Started.Add).ToArray())
        {
            if (Call(behaviour, "Start") is IEnumerator routine)
            {
                behaviour.StartCoroutine(routine);
            }
        }
        foreach (var behaviour in Behaviours())
        {
            Call(behaviour, "Update");
        }
        Coroutine.StepAll();
        Input.keysDown.Clear();
    }

    /// <summary>
    /// Destroys every object, calling OnDestroy, as quitting the player does.
    /// </summary>
    public void Quit()
    {
        m_Scenes.Clear();
        Destroy(Object.FindObjectsOfType<GameObject>(true));
    }

    public GameObject Find(string name)
    {
        // Names match case-insensitively, inactive objects included; the first match wins, and no
        // match throws InvalidOperationException.
        return Object.FindObjectsOfType<GameObject>(true).First(go => go.name.ToLowerInvariant() == name.ToLowerInvariant());
    }

    public T Find<T>(string name)
    {
        return Find(name).GetComponent<T>();
    }

    public void Click(string name)
    {
        Find<Button>(name).OnPointerClick(new PointerEventData(EventSystem.current));
    }

    private void Unload(string scene)
    {
        Destroy(m_Scenes[scene]);
        m_Scenes.Remove(scene);
    }

    private void Destroy(IEnumerable<GameObject> objects)
    {
        foreach (var go in objects)
        {
            foreach (var behaviour in go.GetComponents<MonoBehaviour>())
            {
                Call(behaviour, "OnDestroy");
            }
            Object.Destroy(go);
        }
    }

    private void Awake()
    {
        foreach (var behaviour in Behaviours().Where(m_Awoken.Add).ToArray())
        {
            Call(behaviour, "Awake");
        }
    }

    private static MonoBehaviour[] Behaviours()
    {
        return Object.FindObjectsOfType<MonoBehaviour>(false);
    }

    /// <summary>
    /// Calls a message method by name, as Unity does; an exception is logged and play goes on.
    /// </summary>
    private static object Call(MonoBehaviour behaviour, string message)
    {
        // Only a parameterless method is found; when the type has none, Invoke is skipped and null
        // is returned. The exception logged is the method's own, unwrapped from
        // TargetInvocationException.
        var method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
        try
        {
            return method?.Invoke(behaviour, null);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogException(e.InnerException);
            return null;
        }
    }
}
