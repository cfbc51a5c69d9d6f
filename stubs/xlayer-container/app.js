document.getElementById('out').textContent += ' · script loaded from the container';
