/*
 * Shows a two-button prompt. Show stores both callbacks, sets the text and activates the box. The
 * listeners that Awake adds to the buttons close the box before running the stored callback, so a
 * callback that calls Show again leaves the new box open. Awake needs both buttons set first.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class CLaunchMessageBox : MonoBehaviour
{
    [SerializeField]
    private Text m_MessageText;

    [SerializeField]
    private Button m_OkButton;

    [SerializeField]
    private Button m_CancelButton;

    private Action m_OkAction;
    private Action m_CancelAction;

    void Awake()
    {
        m_OkButton.onClick.AddListener(() => OnClick(m_OkAction));
        m_CancelButton.onClick.AddListener(() => OnClick(m_CancelAction));
    }

    public void Init(Font font)
    {
        m_MessageText.font = font;
    }

    public void Show(string msg, Action okAction, Action cancelAction)
    {
        m_OkAction = okAction;
        m_CancelAction = cancelAction;
        m_MessageText.text = msg;
        gameObject.SetActive(true);
    }

    public void Close()
    {
        gameObject.SetActive(false);
    }

    void OnClick(Action action)
    {
        Close();
        if (action != null)
            action();
    }
}
