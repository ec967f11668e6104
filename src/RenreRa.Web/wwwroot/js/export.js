// Posts the rendered table to /Export/Excel so the browser downloads it as .xlsx.
document.addEventListener('click', function (e) {
    var button = e.target.closest('[data-export-table]');
    if (!button) return;
    var table = document.querySelector(button.getAttribute('data-export-table'));
    if (!table) return;
    var text = function (cell) { return cell.textContent.trim(); };
    var payload = {
        title: table.getAttribute('data-export-title') || 'report',
        headers: Array.from(table.querySelectorAll('thead th')).map(text),
        rows: Array.from(table.querySelectorAll('tbody tr')).map(function (tr) { return Array.from(tr.querySelectorAll('td')).map(text); })
    };
    var token = document.querySelector('input[name=__RequestVerificationToken]');
    var form = document.createElement('form');
    form.method = 'post';
    form.action = '/Export/Excel';
    form.style.display = 'none';
    [['payload', JSON.stringify(payload)], ['__RequestVerificationToken', token ? token.value : '']].forEach(function (f) {
        var input = document.createElement('input');
        input.type = 'hidden';
        input.name = f[0];
        input.value = f[1];
        form.appendChild(input);
    });
    document.body.appendChild(form);
    form.submit();
    form.remove();
});
